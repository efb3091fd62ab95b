/*
 * Drives the account and settings pages end to end through Stand.Run, where each run starts a new
 * app process, feeds it commands and returns the printed screen. Runs that share one data folder
 * show what the app keeps between starts, such as the signed-in profile and the API settings.
 * Stand.Menu(n) picks sidebar item n counted from zero, so 10 is Settings and 11 is Account in the
 * list StartTests checks.
 */
using Xunit;

namespace WinArchive.Tests
{
    public class AccountSettingsTests
    {
        [Fact]
        public void SignInShowsProfileKeptOnNextStartUntilSignOut()
        {
            string data = Stand.NewData();

            // The first run clicks Register, which should only show a dialog, and then signs in as
            // alice.
            string first = Stand.Run(data, Stand.Menu(11), "click RegisterButton", "type LoginTextBox alice", "type PasswordBox wonderland", "click LoginButton", "screen");
            // The second run reuses the data folder, so the profile must show before any sign-in;
            // it then signs out.
            string second = Stand.Run(data, Stand.Menu(11), "screen", "click LogoutButton", "screen");
            // The third run starts after the sign-out, so no profile may show.
            string third = Stand.Run(data, Stand.Menu(11), "screen");

            Assert.Contains("[dialog] Registration: To log in, you need to register", first);
            // Each profile line must appear both right after sign-in and at the next start, which
            // shows the whole profile is restored and not only the name.
            foreach (string line in new[] { "UsernameText: alice", "DeveloperBadgeText: Developer", "VerifiedBadgeText: Verified", "BioText: Makes puzzle games.",
                "TextBlock: Registration date: 15.03.2020", "TextBlock: Last login: 01.12.2026", "AvatarImage: https://img.example/users/alice.png" })
            {
                Assert.Contains(line, first);
                Assert.Contains(line, second);
            }
            Assert.Contains("LoginButton: (Login)", second);
            Assert.DoesNotContain("UsernameText", third);
        }

        [Fact]
        public void ProfileWithoutBadgesOrBioShowsPlaceholder()
        {
            string screen = Stand.Run(Stand.NewData(), Stand.Menu(11), "type LoginTextBox bob", "type PasswordBox builder", "click LoginButton", "screen");

            Assert.Contains("UsernameText: bob", screen);
            Assert.Contains("BioText: No biography provided", screen);
            Assert.DoesNotContain("DeveloperBadgeText", screen);
            Assert.DoesNotContain("VerifiedBadgeText", screen);
        }

        [Fact]
        public void SignInFailuresShowTheirOwnDialogs()
        {
            // Three failures in one run: empty fields, a wrong password, and then a correct
            // password after the API key in Settings was changed to refused-key. Each failure
            // should give its own dialog.
            string screen = Stand.Run(Stand.NewData(), Stand.Menu(11), "click LoginButton",
                "type LoginTextBox alice", "type PasswordBox wrong", "click LoginButton",
                Stand.Menu(10), "type ZeMuApiKeyTextBox refused-key", "click SaveApiSettingsButton",
                Stand.Menu(11), "type LoginTextBox alice", "type PasswordBox wonderland", "click LoginButton", "screen");

            Assert.Contains("[dialog] Error: Please fill in all fields", screen);
            // The wrong-password dialog is expected in Russian even though the run starts with
            // LANG set to English.
            Assert.Contains("[dialog] Ошибка: Неверный логин или пароль", screen);
            Assert.Contains("[dialog] Error: An error occurred while trying to log in", screen);
            Assert.DoesNotContain("UsernameText", screen);
        }

        [Fact]
        public void SettingsShowVersionUpdateAndSwitchLanguage()
        {
            // Tapping UpdateText should print a launch line. Selecting language 0 should switch
            // later pages to Russian, including the sidebar and the Dependencies title.
            string screen = Stand.Run(Stand.NewData(), Stand.Menu(10), "screen", "tap UpdateText",
                "select LanguageComboBox 0", "screen", Stand.Menu(9), "click SidebarToggleButton", "screen");

            Assert.Contains("VersionText: 1.0.0.0", screen);
            Assert.Contains("UpdateText: Update available (version 1.1.0.0)", screen);
            Assert.Contains("[launch] https://downloads.example/app", screen);
            Assert.Contains("SettingsHeaderText: Настройки", screen);
            Assert.Contains("SaveApiSettingsButton: (Сохранить настройки API)", screen);
            // Contains matches a prefix of the sidebar line, so only the first three item names
            // are checked.
            Assert.Contains("SidebarMenu: Главная, Головоломки, Игры", screen);
            Assert.Contains("PageTitle: Зависимости", screen);
        }

        [Fact]
        public void ApiSettingsAreSavedAndKeptAcrossRuns()
        {
            string data = Stand.NewData();

            // Only the ZeMu URL and key are typed, so the base URL checked in the second run must
            // stay as NewData wrote it.
            string first = Stand.Run(data, Stand.Menu(10), "type ZeMuApiUrlTextBox " + Stand.ServiceUrl + "get-info/v2/", "type ZeMuApiKeyTextBox another-key", "click SaveApiSettingsButton");
            string second = Stand.Run(data, Stand.Menu(10), "screen");

            Assert.Contains("[dialog] Success: API settings saved successfully", first);
            Assert.Contains("ZeMuApiUrlTextBox: [" + Stand.ServiceUrl + "get-info/v2/]", second);
            Assert.Contains("ZeMuApiKeyTextBox: [another-key]", second);
            Assert.Contains("BaseApiUrlTextBox: [" + Stand.ServiceUrl + "]", second);
        }
    }
}
