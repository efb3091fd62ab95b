/*
 * Lists the catalogue entries whose type is Dependencies and opens Protocol_install with the
 * download link of the one clicked. The constructor picks Russian or English once, sets the title
 * and starts the fetch without waiting for it. The whole catalogue is downloaded and then filtered
 * on the client.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using Windows.Globalization;
using Windows.System.UserProfile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinArchive
{
    /// <summary>
    /// Зависимости: записи каталога с типом Dependencies; выбранная открывает установку по её ссылке.
    /// </summary>
    public sealed partial class DependenciesPage : Page
    {
        /// <summary>
        /// This is decided once in the constructor and read again later for the error text.
        /// </summary>
        private readonly bool _isRussian;

        public DependenciesPage()
        {
            this.InitializeComponent();
            SidebarControl.SetMainFrame(this.Frame);

            string language = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language))
            {
                language = GlobalizationPreferences.Languages[0];
            }
            _isRussian = language.StartsWith("ru");
            PageTitle.Text = _isRussian ? "Зависимости" : "Dependencies";
            LoadDependencies();
        }

        private async void LoadDependencies()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    string json = await client.GetStringAsync(Config.BaseApiUrl + "api/programs/filter");
                    ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(json);
                    if (apiResponse == null || apiResponse.Status != "success")
                        return;
                    // The type is compared exactly, so entries spelled or cased differently are
                    // left out.
                    DependenciesListView.ItemsSource = apiResponse.Data.Where(app => app.Type == "Dependencies").ToList();
                    LoadingRing.IsActive = false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при загрузке зависимостей: " + ex.Message);
                    LoadingRing.IsActive = false;
                    ErrorTextBlock.Visibility = Visibility.Visible;
                    ErrorTextBlock.Text = _isRussian ? "Не удалось загрузить зависимости. Проверьте интернет-соединение." : "Could not load the dependencies. Check your internet connection.";
                }
            }
        }

        private void DependenciesListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Clicked items that are not AppData do nothing.
            if (e.ClickedItem is AppData app)
            {
                this.Frame.Navigate(typeof(Protocol_install), app.DownloadLink);
            }
        }
    }
}
