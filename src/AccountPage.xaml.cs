/*
 * Shows either a saved user profile or a login form, and signs users in through two requests to a
 * remote API. On construction it reads an auth token and the user's raw JSON from local settings.
 * If both are present and the JSON parses, it fills the profile view; otherwise it shows the login
 * form. Login posts the credentials to a token endpoint and sends the returned confirmation token
 * to a user endpoint. Only when a user with a positive id comes back are the token and raw JSON
 * saved, so the next start restores the profile without network calls. Logout removes both keys.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace WinArchive
{
    public sealed partial class AccountPage : Page
    {
        /// <summary>
        /// Set from stored JSON or from a login response, and cleared on logout; ShowProfileView
        /// does nothing while it is null.
        /// </summary>
        private UserData _currentUser;

        public AccountPage()
        {
            this.InitializeComponent();
            // Must follow InitializeComponent, because both calls write to named controls created
            // there.
            CheckLoginStatus();
            UpdateUIText();
        }

        private void UpdateUIText()
        {
            // An empty override falls back to "en-US". Any value starting with "ru" (for example
            // "ru-RU") gets Russian labels, and every other value gets English.
            string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language))
            {
                language = "en-US";
            }
            
            if (language.StartsWith("ru"))
            {
                AppNameText.Text = "DraroVik System";
                LoginHeaderText.Text = "Вход в аккаунт";
                LoginTextBox.PlaceholderText = "Логин";
                PasswordBox.PlaceholderText = "Пароль";
                LoginButton.Content = "Войти";
                RegisterButton.Content = "Регистрация";
                
                DeveloperBadgeText.Text = "Разработчик";
                VerifiedBadgeText.Text = "Проверено";
                // These labels end with a space because the date text is shown after them.
                RegistrationDateText.Text = "Дата регистрации: ";
                LastLoginDateText.Text = "Последний вход: ";
                LogoutButton.Content = "Выйти";
            }
            else
            {
                AppNameText.Text = "DraroVik System";
                LoginHeaderText.Text = "Account Login";
                LoginTextBox.PlaceholderText = "Username";
                PasswordBox.PlaceholderText = "Password";
                LoginButton.Content = "Login";
                RegisterButton.Content = "Register";
                
                DeveloperBadgeText.Text = "Developer";
                VerifiedBadgeText.Text = "Verified";
                RegistrationDateText.Text = "Registration date: ";
                LastLoginDateText.Text = "Last login: ";
                LogoutButton.Content = "Logout";
            }
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Re-applies the labels on every navigation, so a change to the language override made
            // after construction is picked up.
            UpdateUIText();
        }

        private void CheckLoginStatus()
        {
            var localSettings = ApplicationData.Current.LocalSettings;
            // A missing key or a non-string value gives null through the "as" cast, which the
            // check below treats as logged out.
            var authToken = localSettings.Values["auth_token"] as string;
            var userData = localSettings.Values["user_data"] as string;

            if (!string.IsNullOrEmpty(authToken) && !string.IsNullOrEmpty(userData))
            {
                try
                {
                    // If the stored JSON fails to parse, or ShowProfileView throws on its
                    // contents, the login form is shown instead, but the stored keys are left in
                    // place.
                    _currentUser = JsonConvert.DeserializeObject<UserData>(userData);
                    ShowProfileView();
                }
                catch
                {
                    ShowLoginForm();
                }
            }
            else
            {
                ShowLoginForm();
            }
        }

        private void ShowLoginForm()
        {
            LoginForm.Visibility = Visibility.Visible;
            ProfileView.Visibility = Visibility.Collapsed;
        }

        private void ShowProfileView()
        {
            if (_currentUser != null)
            {
                // Exceptions raised while filling the profile, such as a relative image URI, an
                // unparsable date or a color string shorter than six digits, go to the caller. At
                // startup they lead to the login form; during login they reach the general error
                // dialog.
                if (!string.IsNullOrEmpty(_currentUser.background))
                {
                    BannerImage.Source = new BitmapImage(new Uri(_currentUser.background));
                }
                if (!string.IsNullOrEmpty(_currentUser.icon))
                {
                    AvatarImage.Source = new BitmapImage(new Uri(_currentUser.icon));
                }

                UsernameText.Text = _currentUser.username;
                // Each badge appears only when its flag is exactly 1; any other number hides it.
                DeveloperBadge.Visibility = _currentUser.developer == 1 ? Visibility.Visible : Visibility.Collapsed;
                VerifiedBadge.Visibility = _currentUser.CheckMark == 1 ? Visibility.Visible : Visibility.Collapsed;
                
                string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (string.IsNullOrEmpty(language))
                {
                    language = "en-US";
                }
                BioText.Text = string.IsNullOrEmpty(_currentUser.bio) 
                    ? (language.StartsWith("ru") ? "Биография не указана" : "No biography provided") 
                    : _currentUser.bio;
                
                if (!string.IsNullOrEmpty(_currentUser.created_at))
                {
                    // DateTime.Parse uses the current culture. A value with no offset has
                    // Unspecified kind, which ToLocalTime treats as UTC before shifting it and
                    // formatting it as day.month.year.
                    CreatedAtText.Text = DateTime.Parse(_currentUser.created_at).ToLocalTime().ToString("dd.MM.yyyy");
                }
                
                if (!string.IsNullOrEmpty(_currentUser.last_login_at))
                {
                    LastLoginText.Text = DateTime.Parse(_currentUser.last_login_at).ToLocalTime().ToString("dd.MM.yyyy");
                }

                if (!string.IsNullOrEmpty(_currentUser.headcolor))
                {
                    // The badge backgrounds come from the user's hex color strings, parsed by
                    // ParseColor.
                    DeveloperBadge.Background = new SolidColorBrush(ParseColor(_currentUser.headcolor));
                }
                if (!string.IsNullOrEmpty(_currentUser.borderheadcolor))
                {
                    VerifiedBadge.Background = new SolidColorBrush(ParseColor(_currentUser.borderheadcolor));
                }

                LoginForm.Visibility = Visibility.Collapsed;
                ProfileView.Visibility = Visibility.Visible;
            }
        }

        private Windows.UI.Color ParseColor(string hexColor)
        {
            // Strips any leading '#' and reads the next six hex digits as RR, GG and BB, with
            // alpha fixed at 255; for example "#1E90FF" gives R 30, G 144, B 255. Digits past the
            // sixth are ignored, fewer than six throw ArgumentOutOfRangeException, and non-hex
            // text throws FormatException.
            hexColor = hexColor.TrimStart('#');
            byte a = 255;
            byte r = Convert.ToByte(hexColor.Substring(0, 2), 16);
            byte g = Convert.ToByte(hexColor.Substring(2, 2), 16);
            byte b = Convert.ToByte(hexColor.Substring(4, 2), 16);
            return Windows.UI.Color.FromArgb(a, r, g, b);
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string username = LoginTextBox.Text;
            string password = PasswordBox.Password;

            // Empty fields are rejected before any network work, with a dialog in the current UI
            // language.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (string.IsNullOrEmpty(language))
                {
                    language = "en-US";
                }
                
                ContentDialog dialog = new ContentDialog
                {
                    Title = language.StartsWith("ru") ? "Ошибка" : "Error",
                    Content = language.StartsWith("ru") ? "Пожалуйста, заполните все поля" : "Please fill in all fields",
                    PrimaryButtonText = language.StartsWith("ru") ? "ОК" : "OK"
                };
                await dialog.ShowAsync();
                return;
            }

            try
            {
                // One client per click, used for both requests and disposed when the block ends.
                using (HttpClient client = new HttpClient())
                {
                    string tokenApiUrl = $"{Config.ZeMuApiUrl}token.php";
                    // The form sends the fields "login" and "password" plus "pass", which carries
                    // the configured key.
                    var tokenForm = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = username, ["password"] = password, ["pass"] = Config.ZeMuApiKey });
                    // EnsureSuccessStatusCode throws on any non-2xx status, which skips to the
                    // general error dialog in the outer catch.
                    string tokenResponseString = await (await client.PostAsync(tokenApiUrl, tokenForm)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                    
                    TokenResponse tokenResponse = null;
                    try
                    {
                        // Only JsonException is handled here; a body that parses to null drops to
                        // the invalid-credentials branch.
                        tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(tokenResponseString);
                    }
                    catch (JsonException)
                    {
                        // These inner dialogs use fixed Russian text, while the outer ones follow
                        // the language override.
                        ContentDialog dialog = new ContentDialog
                        {
                            Title = "Ошибка",
                            Content = "Ошибка при обработке ответа сервера",
                            PrimaryButtonText = "ОК"
                        };
                        await dialog.ShowAsync();
                        return;
                    }

                    // A missing or empty confirmation_token is reported as a wrong login or
                    // password.
                    if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.confirmation_token))
                    {
                        string userApiUrl = $"{Config.ZeMuApiUrl}user.php";
                        var userForm = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = tokenResponse.confirmation_token, ["pass"] = Config.ZeMuApiKey });
                        // The second request sends the confirmation token, not the password, to
                        // the user endpoint.
                        string userResponseString = await (await client.PostAsync(userApiUrl, userForm)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();

                        try
                        {
                            _currentUser = JsonConvert.DeserializeObject<UserData>(userResponseString);
                            // A user counts as valid only with an id above zero; a body that
                            // parses but has id 0 gets the user-data error.
                            if (_currentUser != null && _currentUser.id > 0)
                            {
                                var localSettings = ApplicationData.Current.LocalSettings;
                                localSettings.Values["auth_token"] = tokenResponse.confirmation_token;
                                // The raw response string is stored rather than the parsed object,
                                // and CheckLoginStatus parses it again on the next start. Both
                                // keys are written before ShowProfileView, so they stay saved even
                                // if filling the profile throws.
                                localSettings.Values["user_data"] = userResponseString;

                                ShowProfileView();
                            }
                            else
                            {
                                ContentDialog dialog = new ContentDialog
                                {
                                    Title = "Ошибка",
                                    Content = "Ошибка получения данных пользователя",
                                    PrimaryButtonText = "ОК"
                                };
                                await dialog.ShowAsync();
                            }
                        }
                        catch (JsonException)
                        {
                            ContentDialog dialog = new ContentDialog
                            {
                                Title = "Ошибка",
                                Content = "Ошибка при обработке данных пользователя",
                                PrimaryButtonText = "ОК"
                            };
                            await dialog.ShowAsync();
                        }
                    }
                    else
                    {
                        ContentDialog dialog = new ContentDialog
                        {
                            Title = "Ошибка",
                            Content = "Неверный логин или пароль",
                            PrimaryButtonText = "ОК"
                        };
                        await dialog.ShowAsync();
                    }
                }
            }
            catch (Exception)
            {
                // Catches network failures, non-success statuses and non-JSON exceptions from
                // ShowProfileView, and shows one generic message in the current language.
                string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (string.IsNullOrEmpty(language))
                {
                    language = "en-US";
                }
                
                ContentDialog dialog = new ContentDialog
                {
                    Title = language.StartsWith("ru") ? "Ошибка" : "Error",
                    Content = language.StartsWith("ru") ? "Произошла ошибка при попытке входа" : "An error occurred while trying to log in",
                    PrimaryButtonText = language.StartsWith("ru") ? "ОК" : "OK"
                };
                await dialog.ShowAsync();
            }
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var localSettings = ApplicationData.Current.LocalSettings;
            // Clearing both keys makes the next CheckLoginStatus show the login form; the field is
            // also reset so no stale profile remains in memory.
            localSettings.Values.Remove("auth_token");
            localSettings.Values.Remove("user_data");
            _currentUser = null;
            ShowLoginForm();
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language))
            {
                language = "en-US";
            }
            
            // Registration makes no request; it only shows a dialog telling the user to register
            // on the website.
            ContentDialog dialog = new ContentDialog
            {
                Title = language.StartsWith("ru") ? "Регистрация" : "Registration",
                Content = language.StartsWith("ru") 
                    ? "Для входа в аккаунт необходимо зарегистрироваться на сайте DraroVik System: https://music-portal.example"
                    : "To log in, you need to register on the DraroVik System website: https://music-portal.example",
                PrimaryButtonText = language.StartsWith("ru") ? "ОК" : "OK"
            };
            await dialog.ShowAsync();
        }
    }
}
