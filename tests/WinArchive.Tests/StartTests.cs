/*
 * Checks the first screen: the app opens on MainPage, and the sidebar lists the twelve items whose
 * zero-based indexes Stand.Menu selects.
 */
using Xunit;

namespace WinArchive.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensHomePageWithSidebar()
        {
            string screen = Stand.Run(Stand.NewData(), "screen", "click SidebarToggleButton", "screen");

            Assert.StartsWith("[page] MainPage", screen);
            Assert.Contains("SidebarToggleButton: (☰)", screen);
            Assert.Contains("SidebarMenu: Home, Puzzles, Games, Internet, Office, Social, Stores, Apps, Emulators, Dependencies, Settings, Account", screen);
        }
    }
}
