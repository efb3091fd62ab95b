/*
 * Shows the apps of one category in a grid. Navigation hands in a category string, and the page
 * sets its title from it. It then downloads the full program list from the service, passes that
 * list and the category to a grouping step, and binds the result to the grid. The page is its own
 * DataContext, so the title TextBlock binds to CategoryType and refreshes through PropertyChanged.
 * Clicking a tile navigates to AppPage with the first entry of that tile's Versions list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace WinArchive
{
    public sealed partial class CategoryPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Grouped result of the last successful load, which is also the grid's ItemsSource.
        /// </summary>
        private List<GroupedAppData> _apps;
        /// <summary>
        /// _categoryType keeps the raw navigation parameter, which may be null, and it is the value
        /// handed to grouping. _displayCategoryType is only the title that is shown.
        /// </summary>
        private string _categoryType;
        private string _displayCategoryType;

        public string CategoryType
        {
            get { return _displayCategoryType; }
            set
            {
                _displayCategoryType = value;
                this.OnPropertyChanged(nameof (CategoryType));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public CategoryPage()
        {
            this.InitializeComponent();
            SidebarControl.SetMainFrame(this.Frame);
            this.DataContext = this;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            this._categoryType = e.Parameter as string;
            // A null or empty parameter leaves _categoryType null for grouping, while the shown
            // title falls back to a fixed label.
            this._displayCategoryType = string.IsNullOrEmpty(this._categoryType) ? "Все приложения" : this._categoryType;
            // The backing field was set directly, bypassing the setter, so the binding has to be
            // notified by hand.
            this.OnPropertyChanged("CategoryType");
            // This is an async void call, so OnNavigatedTo returns before any data arrives, and
            // exceptions must be caught inside LoadCategoryApps.
            this.LoadCategoryApps();
        }

        private async void LoadCategoryApps()
        {
            using HttpClient httpClient = new HttpClient();
            try
            {
                // Every category requests the same endpoint. BaseApiUrl is joined by plain
                // concatenation, so it needs a trailing slash.
                string json = await httpClient.GetStringAsync(Config.BaseApiUrl + "api/programs/filter");
                ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(json);
                // Status must equal "success" exactly. Any other status, or a null result from
                // empty JSON, is shown as a failed load.
                if (apiResponse == null || !(apiResponse.Status == "success"))
                    throw new Exception("Статус ответа: " + apiResponse?.Status);
                this._apps = this.GroupByTitleAndPublisher(apiResponse.Data, this._categoryType);
                this.ProgramsGridView.ItemsSource = this._apps;
                this.LoadingRing.IsActive = false;
                this.ErrorTextBlock.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при загрузке категории: " + ex.Message);
                this.LoadingRing.IsActive = false;
                this.ErrorTextBlock.Visibility = Visibility.Visible;
                this.ErrorTextBlock.Text = "Не удалось загрузить приложения. Проверьте интернет-соединение.";
            }
        }

        private void ProgramsGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            GroupedAppData groupedApp = e.ClickedItem as GroupedAppData;
            // Tiles with a null or empty Versions list are ignored, so First below cannot throw.
            if (groupedApp == null || groupedApp.Versions == null || !groupedApp.Versions.Any())
                return;
            // Only the first version is passed, in whatever order the grouping step produced.
            this.Frame.Navigate(typeof(AppPage), groupedApp.Versions.First());
        }

        /// <summary>
        /// Keeps the entries of the category (all of them when it is null or empty) and makes one tile
        /// per title and publisher, in the order the titles first appear, with the newest version first.
        /// </summary>
        private List<GroupedAppData> GroupByTitleAndPublisher(List<AppData> apps, string categoryType)
        {
            return apps
                .Where(app => string.IsNullOrEmpty(categoryType) || app.Type == categoryType)
                .GroupBy(app => new { app.Title, app.Publisher })
                .Select(group => new GroupedAppData
                {
                    Title = group.Key.Title,
                    Icon = group.First().Icon,
                    Publisher = group.Key.Publisher,
                    Type = group.First().Type,
                    Versions = group.OrderByDescending(app => app.AppVersion).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// One grid tile. Title, Icon and Publisher feed the item template, and Versions holds the
        /// AppData entries collected for that tile.
        /// </summary>
        public sealed class GroupedAppData
        {
            public string Title { get; set; }

            public string Icon { get; set; }

            public string Publisher { get; set; }

            public string Type { get; set; }

            public List<AppData> Versions { get; set; }
        }
    }
}
