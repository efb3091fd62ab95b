/*
 * Lets the user pick the UI language, edit the API endpoints and key held in Config, and see the
 * installed version along with whether the update service reports a different one. The constructor
 * runs LoadSettings, which labels the controls in Russian or English, selects a language item and
 * fills the API fields. Each navigation then computes _currentVersion, starts the update check,
 * reselects the language item by its tag and relabels text through UpdateUIText. The language
 * choice is kept in ApplicationLanguages.PrimaryLanguageOverride, and the API values in Config and
 * LocalSettings. Only a language beginning with "ru" selects Russian; anything else falls back to
 * English.
 */
using System;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System.Display;
using Windows.Globalization;
using Windows.Management.Deployment;
using Windows.System.UserProfile;

namespace WinArchive
{
    public sealed partial class SettingsPage : Page
    {
        private DisplayRequest _displayRequest;
        /// <summary>
        /// Holds the package version as four dot-separated parts, or a localized "unavailable"
        /// message. UpdateAppVersion sets it before CheckForUpdates compares against it.
        /// </summary>
        private string _currentVersion;
        /// <summary>
        /// The version string reported by the update service. It stays null until a check succeeds,
        /// and UpdateUIText only writes the update message once it is set.
        /// </summary>
        private string _latestVersion;
        private string _downloadLink;
        private ApplicationDataContainer localSettings;

        public SettingsPage()
        {
            this.InitializeComponent();
            _displayRequest = new DisplayRequest();
            localSettings = ApplicationData.Current.LocalSettings;
            LoadSettings();
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // UpdateAppVersion must run first so that _currentVersion exists for the comparison in
            // CheckForUpdates and for VersionText in UpdateUIText. CheckForUpdates returns at its
            // first await, so the UpdateUIText call below runs before the result arrives, and it
            // runs again later if an update is found.
            UpdateAppVersion();
            CheckForUpdates();
            InitializeLanguageComboBox();
            UpdateUIText();
        }

        /// <summary>
        /// Runs from the constructor and after every language change. It uses the language override
        /// if one is set, otherwise the user's first preferred language. It writes VersionText with
        /// a "Version: " prefix, which UpdateUIText later replaces with the bare _currentVersion.
        /// </summary>
        private void LoadSettings()
        {
            string currentLanguage = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(currentLanguage))
            {
                currentLanguage = GlobalizationPreferences.Languages[0];
            }
            
            // Update UI text based on current language
            if (currentLanguage.StartsWith("ru"))
            {
                SettingsHeaderText.Text = "Настройки";
                AppSettingsHeaderText.Text = "Настройки приложения";
                ApiSettingsHeaderText.Text = "Настройки API";
                BaseApiUrlLabel.Text = "Базовый URL API:";
                ZeMuApiUrlLabel.Text = "URL API ZeMu:";
                ZeMuApiKeyLabel.Text = "Ключ API ZeMu:";
                SaveApiSettingsButton.Content = "Сохранить настройки API";
                AppVersionHeaderText.Text = "Версия приложения";
                RussianLanguageItem.Content = "Русский";
                EnglishLanguageItem.Content = "English";
            }
            else
            {
                SettingsHeaderText.Text = "Settings";
                AppSettingsHeaderText.Text = "Application Settings";
                ApiSettingsHeaderText.Text = "API Settings";
                BaseApiUrlLabel.Text = "Base API URL:";
                ZeMuApiUrlLabel.Text = "ZeMu API URL:";
                ZeMuApiKeyLabel.Text = "ZeMu API Key:";
                SaveApiSettingsButton.Content = "Save API Settings";
                AppVersionHeaderText.Text = "Application Version";
                RussianLanguageItem.Content = "Русский";
                EnglishLanguageItem.Content = "English";
            }

            // Set the selected language in the ComboBox
            if (currentLanguage.StartsWith("ru"))
            {
                LanguageComboBox.SelectedItem = RussianLanguageItem;
            }
            else
            {
                LanguageComboBox.SelectedItem = EnglishLanguageItem;
            }

            // Load API settings
            BaseApiUrlTextBox.Text = Config.BaseApiUrl;
            ZeMuApiUrlTextBox.Text = Config.ZeMuApiUrl;
            ZeMuApiKeyTextBox.Text = Config.ZeMuApiKey;

            // Set version text
            Package package = Package.Current;
            VersionText.Text = $"Version: {package.Id.Version.Major}.{package.Id.Version.Minor}.{package.Id.Version.Build}.{package.Id.Version.Revision}";
        }

        /// <summary>
        /// Repeats part of LoadSettings' relabeling, and also sets the language combo header and
        /// the update message. It leaves the API labels alone. UpdateText only gets text here,
        /// while its visibility is switched on by CheckForUpdates.
        /// </summary>
        private void UpdateUIText()
        {
            // Get current language
            string currentLanguage = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(currentLanguage))
            {
                currentLanguage = GlobalizationPreferences.Languages[0];
            }
            
            // Update UI text based on current language
            if (currentLanguage.StartsWith("ru"))
            {
                SettingsHeaderText.Text = "Настройки";
                AppSettingsHeaderText.Text = "Настройки приложения";

                LanguageComboBox.Header = "Язык приложения";
                RussianLanguageItem.Content = "Русский";
                EnglishLanguageItem.Content = "English";
                AppVersionHeaderText.Text = "Версия приложения";
                
                // Update update text if a newer version is known
                if (!string.IsNullOrEmpty(_latestVersion))
                {
                    UpdateText.Text = $"Вам доступно обновление (версия {_latestVersion})";
                }
            }
            else
            {
                SettingsHeaderText.Text = "Settings";
                AppSettingsHeaderText.Text = "Application Settings";

                LanguageComboBox.Header = "Application Language";
                RussianLanguageItem.Content = "Русский";
                EnglishLanguageItem.Content = "English";
                AppVersionHeaderText.Text = "Application Version";
                
                // Update update text if a newer version is known
                if (!string.IsNullOrEmpty(_latestVersion))
                {
                    UpdateText.Text = $"Update available (version {_latestVersion})";
                }
            }
            
            // Update version text
            VersionText.Text = _currentVersion;
        }

        /// <summary>
        /// Selects the item whose Tag equals the override exactly, falling back to "en-US" when no
        /// override exists. Unlike LoadSettings, it ignores the user's preferred languages. If no
        /// tag matches the value, the selection stays as LoadSettings left it. Every item must be a
        /// ComboBoxItem with a non-null Tag, otherwise the cast or ToString throws.
        /// </summary>
        private void InitializeLanguageComboBox()
        {
            string currentLanguage = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(currentLanguage))
            {
                currentLanguage = "en-US";
            }
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                if (item.Tag.ToString() == currentLanguage)
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // The chosen item's Tag becomes the app-wide language override, which persists
                // across launches. LoadSettings then relabels the page to match it.
                ApplicationLanguages.PrimaryLanguageOverride = selectedItem.Tag.ToString();
                LoadSettings();
            }
        }

        private void UpdateAppVersion()
        {
            try
            {
                // Reading the package identity can throw; the catch then stores a localized
                // "unavailable" text instead.
                PackageVersion version = Package.Current.Id.Version;
                _currentVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                string currentLanguage = ApplicationLanguages.PrimaryLanguageOverride;
                if (string.IsNullOrEmpty(currentLanguage))
                {
                    currentLanguage = GlobalizationPreferences.Languages[0];
                }
                _currentVersion = currentLanguage.StartsWith("ru") ? "Версия недоступна" : "Version unavailable";
            }
        }

        private async void CheckForUpdates()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync("http://updates.example/get_app_info.php");
                    AppInfo appInfo = JsonConvert.DeserializeObject<AppInfo>(json);
                    // A JSON body of null gives a null appInfo; the resulting exception lands in
                    // the catch below.
                    _latestVersion = appInfo.version;
                    _downloadLink = appInfo.download_link;

                    if (_latestVersion != _currentVersion)
                    {
                        UpdateText.Visibility = Visibility.Visible;
                        UpdateUIText();
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail in case of error
            }
        }

        /// <summary>
        /// Copies the three text boxes into Config as typed and stores them in LocalSettings under
        /// fixed keys, then shows a localized confirmation. A failure shows a localized error
        /// dialog containing the exception message.
        /// </summary>
        private void SaveApiSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save updated settings to LocalSettings
                Config.BaseApiUrl = BaseApiUrlTextBox.Text;
                Config.ZeMuApiUrl = ZeMuApiUrlTextBox.Text;
                Config.ZeMuApiKey = ZeMuApiKeyTextBox.Text;
                
                localSettings.Values["BaseApiUrl"] = Config.BaseApiUrl;
                localSettings.Values["ZeMuApiUrl"] = Config.ZeMuApiUrl;
                localSettings.Values["ZeMuApiKey"] = Config.ZeMuApiKey;
                
                // Show success message
                var dialog = new ContentDialog
                {
                    Title = ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ? "Успех" : "Success",
                    Content = ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ? 
                        "Настройки API успешно сохранены" : 
                        "API settings saved successfully",
                    PrimaryButtonText = "OK"
                };
                // The ShowAsync operation is discarded, so the handler returns without waiting for
                // the dialog to close.
                _ = dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ? "Ошибка" : "Error",
                    Content = ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ? 
                        $"Ошибка при сохранении настроек: {ex.Message}" : 
                        $"Error saving settings: {ex.Message}",
                    PrimaryButtonText = "OK"
                };
                _ = dialog.ShowAsync();
            }
        }

        private async void UpdateText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                // Opens a fixed download address; any exception while launching it is ignored.
                await Windows.System.Launcher.LaunchUriAsync(new Uri("https://downloads.example/app"));
            }
            catch (Exception)
            {
                // Silently fail in case URI cannot be opened
            }
        }
    }

    /// <summary>
    /// Shape of the update service's JSON; Json.NET maps the keys version and download_link onto
    /// these properties by name.
    /// </summary>
    public sealed class AppInfo
    {
        public string version { get; set; }
        public string download_link { get; set; }
    }
}
