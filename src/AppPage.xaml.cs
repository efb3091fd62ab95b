/*
 * Shows one catalogue entry received as the navigation parameter, labels it in Russian or English,
 * and reads and posts its comments through the catalogue API. OnNavigatedTo stores the entry in
 * _app, which the install button and both comment requests read later. Comments are fetched on
 * every navigation and again after a successful post. A failed fetch is only written to the
 * console, while a failed post ends in an error dialog.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Windows.Globalization;
using Windows.Storage;
using Windows.System.UserProfile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace WinArchive
{
    /// <summary>
    /// Страница приложения: сведения о записи каталога, установка и комментарии.
    /// </summary>
    public sealed partial class AppPage : Page
    {
        /// <summary>
        /// This is set only in OnNavigatedTo. It stays null until then, or when the parameter was
        /// not an AppData, and in that case OnNavigatedTo returns before filling anything.
        /// </summary>
        private AppData _app;

        public AppPage()
        {
            this.InitializeComponent();
            SidebarControl.SetMainFrame(this.Frame);
        }

        /// <summary>
        /// Uses the app's language override, falling back to the user's first preferred language.
        /// Any tag starting with ru (ru, ru-RU) counts as Russian; every other tag gets English.
        /// </summary>
        private bool IsRussian()
        {
            string language = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language))
            {
                language = GlobalizationPreferences.Languages[0];
            }
            return language.StartsWith("ru");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _app = e.Parameter as AppData;
            if (_app == null)
                return;

            bool isRussian = IsRussian();
            TitleText.Text = _app.Title;
            PublisherText.Text = (isRussian ? "Издатель: " : "Publisher: ") + _app.Publisher;
            VersionText.Text = (isRussian ? "Версия: " : "Version: ") + _app.AppVersion;
            OsText.Text = (isRussian ? "ОС: " : "OS: ") + _app.OsName;
            DescriptionText.Text = _app.Description;
            AlertText.Text = _app.Alert;
            // A null or empty alert collapses the block, so no blank line is left where it would
            // be.
            AlertText.Visibility = string.IsNullOrEmpty(_app.Alert) ? Visibility.Collapsed : Visibility.Visible;
            InstallButton.Content = isRussian ? "Установить" : "Install";
            CommentsHeaderText.Text = isRussian ? "Комментарии" : "Comments";
            CommentTextBox.PlaceholderText = isRussian ? "Ваш комментарий" : "Your comment";
            AddCommentButton.Content = isRussian ? "Отправить" : "Send";

            SetImage(IconImage, _app.Icon);
            // When Screenshots is null, the ?. operator gives null for each URL, so all three
            // images are cleared instead of throwing.
            SetImage(Screenshot1Image, _app.Screenshots?.Screenshot1);
            SetImage(Screenshot2Image, _app.Screenshots?.Screenshot2);
            SetImage(Screenshot3Image, _app.Screenshots?.Screenshot3);

            LoadComments();
        }

        private static void SetImage(Image image, string url)
        {
            // A null or empty URL clears the image. Any other text goes to new Uri, which accepts
            // only absolute addresses.
            image.Source = string.IsNullOrEmpty(url) ? null : new BitmapImage(new Uri(url));
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            this.Frame.Navigate(typeof(Protocol_install), _app.DownloadLink);
        }

        private async void LoadComments()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // The id is escaped so characters such as & or spaces in it cannot break the
                    // query string.
                    string json = await client.GetStringAsync(Config.BaseApiUrl + "api/comments?programmid=" + Uri.EscapeDataString(_app.Id));
                    CommentResponse response = JsonConvert.DeserializeObject<CommentResponse>(json);
                    // A reply whose status is not success leaves the list as it was.
                    if (response != null && response.Status == "success")
                    {
                        CommentsListView.ItemsSource = response.Data;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при загрузке комментариев: " + ex.Message);
                }
            }
        }

        private async void AddCommentButton_Click(object sender, RoutedEventArgs e)
        {
            bool isRussian = IsRussian();
            // A missing auth_token entry gives null here, which leads to the log-in message rather
            // than a request.
            string token = ApplicationData.Current.LocalSettings.Values["auth_token"] as string;
            string error = null;
            if (string.IsNullOrEmpty(token))
            {
                error = isRussian ? "Войдите в аккаунт, чтобы оставить комментарий" : "Please log in to leave a comment";
            }
            else if (string.IsNullOrWhiteSpace(CommentTextBox.Text))
            {
                error = isRussian ? "Введите текст комментария" : "Please enter the comment text";
            }
            else
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // SelectedIndex is zero-based, so the first star choice (index 0) sends 1
                        // and index 4 sends 5. With nothing selected (-1), 0 is sent.
                        var form = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["token"] = token,
                            ["programmid"] = _app.Id,
                            ["text"] = CommentTextBox.Text,
                            ["stars_count"] = (StarsComboBox.SelectedIndex + 1).ToString()
                        });
                        var response = await client.PostAsync(Config.BaseApiUrl + "api/comments/add", form);
                        var result = JsonConvert.DeserializeObject<AddCommentResponse>(await response.Content.ReadAsStringAsync());
                        if (result != null && result.Status == "success")
                        {
                            // After a success the box is cleared and the list fetched again, and
                            // the return skips the dialog below.
                            CommentTextBox.Text = string.Empty;
                            LoadComments();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при добавлении комментария: " + ex.Message);
                }
                // This line is reached both after an exception and after a reply that is not
                // success, so both cases show the same message.
                error = isRussian ? "Не удалось добавить комментарий" : "Could not add the comment";
            }

            ContentDialog dialog = new ContentDialog
            {
                Title = isRussian ? "Ошибка" : "Error",
                Content = error,
                PrimaryButtonText = isRussian ? "ОК" : "OK"
            };
            // Each of the three failure paths (no token, empty text, failed post) ends here with
            // its own message.
            await dialog.ShowAsync();
        }
    }
}
