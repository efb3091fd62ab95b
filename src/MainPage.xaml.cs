/*
 * When the page is built, fetches the whole catalogue and adds one BannerItemControl for each
 * entry that has a banner, giving each control its entry as DataContext. Tapping a banner opens
 * AppPage for that entry. Load errors are only logged, and the panel stays empty.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace WinArchive
{
    /// <summary>
    /// Главная страница: баннеры приложений каталога, у которых есть баннер.
    /// </summary>
    public sealed partial class MainPage : Page
    {
        public MainPage()
        {
            this.InitializeComponent();
            SidebarControl.SetMainFrame(this.Frame);
            LoadBanners();
        }

        private async void LoadBanners()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    string json = await client.GetStringAsync(Config.BaseApiUrl + "api/programs/filter");
                    ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(json);
                    if (apiResponse == null || apiResponse.Status != "success")
                        return;
                    // Entries with a null or empty banner are skipped, and the rest keep their
                    // catalogue order.
                    foreach (AppData app in apiResponse.Data.Where(app => !string.IsNullOrEmpty(app.Banner)))
                    {
                        BannersPanel.Children.Add(new BannerItemControl { DataContext = app });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при загрузке баннеров: " + ex.Message);
                }
            }
        }

        // Вызывается из BannerItemControl; его DataContext — приложение баннера
        public void Banner_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // A sender that is not a FrameworkElement, or whose DataContext is not an AppData,
            // does nothing.
            if ((sender as FrameworkElement)?.DataContext is AppData app)
            {
                this.Frame.Navigate(typeof(AppPage), app);
            }
        }
    }
}
