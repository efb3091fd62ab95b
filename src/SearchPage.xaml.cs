/*
 * Shows search results for a query passed in through navigation. OnNavigatedTo stores the query in
 * SearchQuery and, when it is non-empty, starts LoadSearchResults. That method builds a request
 * from Config.BaseApiUrl, the escaped query and the section saved in local settings, downloads a
 * JSON list of AppData, and merges entries sharing a title and publisher into GroupedAppData
 * items. It binds those items to ProgramsGridView in the order the server first returned each
 * pair. Clicking an item navigates to AppPage with the first entry of its Versions list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using System.ComponentModel;  // Import INotifyPropertyChanged
using Windows.Foundation.Collections;
using Windows.Storage;

namespace WinArchive
{
    public sealed partial class SearchPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the grouped results last bound to the grid; each completed load replaces it.
        /// </summary>
        private List<GroupedAppData> _apps;
        private string _searchQuery;
        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged, so bindings against
        /// the page's DataContext re-read it.
        /// </summary>
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SearchPage()
        {
            this.InitializeComponent();
            SidebarControl.SetMainFrame(this.Frame);
            this.DataContext = this; // Set data context if needed
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A missing or non-string parameter becomes null, which the check below treats like an
            // empty query, so no request is made and the grid stays unfilled.
            SearchQuery = e.Parameter as string;

            if (!string.IsNullOrEmpty(_searchQuery))
            {
                LoadSearchResults();
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; any exception inside the try is
        /// shown in ErrorTextBlock instead. LoadingRing is switched off on both success and
        /// failure.
        /// </summary>
        private async void LoadSearchResults()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    string apiUrl = string.Format(Config.BaseApiUrl + "search.php?query={0}", Uri.EscapeDataString(_searchQuery));
                    // Default section used when nothing is stored; a stored value that is not a
                    // string becomes null through the as cast.
                    string section = "всё";
                    if (ApplicationData.Current.LocalSettings.Values["CurrentSection"] != null)
                    {
                        section=ApplicationData.Current.LocalSettings.Values["CurrentSection"] as string;
                    }

                    // Only sections outside the three listed values are sent as a filter, and they
                    // are appended as stored. For example, a stored "games" gives
                    // ...&section=games, while "by_date" sends the query alone.
                    string finalUrl = !new[] { "всё", "by_date", "by_rand" }.Contains(section) ? apiUrl + "&section=" + section : apiUrl;

                    string json = await client.GetStringAsync(finalUrl);
                    var programs = JsonConvert.DeserializeObject<List<AppData>>(json);

                    // Create a dictionary to store the order of programs based on relevance
                    var orderDict = new Dictionary<string, int>();
                    // Records the first position at which each title/publisher pair appears, so
                    // the groups can be put back in the server's relevance order. For example,
                    // results A, B, A give A→0 and B→1.
                    int order = 0;
                    foreach (var app in programs)
                    {
                        if (!orderDict.ContainsKey(app.Title + "_" + app.Publisher))
                        {
                            orderDict[app.Title + "_" + app.Publisher] = order++;
                        }
                    }

                    // Group by Title and Publisher, then order by the dictionary's values
                    var groupedPrograms = programs
                        .GroupBy(app => new { app.Title, app.Publisher })
                        .Select(group =>
                        {
                            // Both branches fill the same fields, and Icon and Type come from the
                            // first entry in server order. A lone entry becomes a one-item list,
                            // while several entries are sorted by AppVersion descending, so
                            // Versions.First() is the one that sorts highest.
                            if (group.Count() == 1)
                            {
                                // Only one version or no version for this app; add without versioning
                                return new GroupedAppData
                                {
                                    Title = group.Key.Title,
                                    Icon = group.First().Icon,
                                    Publisher = group.Key.Publisher,
                                    Type = group.First().Type,
                                    Versions = new List<AppData> { group.First() } // Single version
                                };
                            }
                            else
                            {
                                // Multiple versions grouped together, but we only keep one grouped entry
                                return new GroupedAppData
                                {
                                    Title = group.Key.Title,
                                    Icon = group.First().Icon,
                                    Publisher = group.Key.Publisher,
                                    Type = group.First().Type,
                                    Versions = group.OrderByDescending(app => app.AppVersion).ToList() // All versions as a list, no filtering
                                };
                            }
                        })
                        .OrderBy(app => orderDict[app.Title + "_" + app.Publisher]) // Reorder groups based on initial order
                        .ToList();

                    _apps = groupedPrograms;
                    ProgramsGridView.ItemsSource = _apps;
                    LoadingRing.IsActive = false;
                }
                catch (Exception ex)
                {
                    // Network, HTTP and JSON errors all end here, with the exception message shown
                    // to the user.
                    ErrorTextBlock.Text = $"Failed to load programs: {ex.Message}";
                    LoadingRing.IsActive = false;
                }
            }
        }

        private void ProgramsGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Items with a null or empty Versions list ignore clicks. Otherwise AppPage receives
            // the first version, which for a merged group is the highest by AppVersion ordering.
            if (e.ClickedItem is GroupedAppData app && app.Versions != null && app.Versions.Any())
            {
                this.Frame.Navigate(typeof(AppPage), app.Versions.First());
            }
        }

        // This class is used to group apps with the same title and publisher
        public sealed class GroupedAppData
        {
            public string Title { get; set; }
            public string Icon { get; set; }
            public string Publisher { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Entries sharing this Title and Publisher; LoadSearchResults always puts at least one
            /// entry in it.
            /// </summary>
            public List<AppData> Versions { get; set; }
        }
    }
}
