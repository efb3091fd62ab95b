/*
 * Checks navigation end to end: banners, sidebar, category grids, search, the app page with
 * comments, and the dependencies list. Item and tap indexes count from zero, so "tap
 * BannerItemControl 1" is the second banner. Grid and list rows print as "Title | Publisher" or
 * similar, one per line.
 */
using System;
using System.Linq;
using Xunit;

namespace WinArchive.Tests
{
    public class BrowseTests
    {
        /// <summary>
        /// Keeps the trimmed screen lines that start with the prefix, in printed order, so an Equal
        /// on them checks both the count and the order of rows.
        /// </summary>
        private static string[] Lines(string screen, string prefix) =>
            screen.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(prefix)).ToArray();

        [Fact]
        public void HomeShowsBannersAndTapOpensThatApp()
        {
            string screen = Stand.Run(Stand.NewData(), "screen", "tap BannerItemControl 1", "screen");

            Assert.Equal(new[] { "BannerTitleText: Puzzle Quest", "BannerTitleText: Road Racer", "BannerTitleText: Office Writer" }, Lines(screen, "BannerTitleText"));
            Assert.Contains("[page] AppPage", screen);
            Assert.Contains("TitleText: Road Racer", screen);
        }

        [Fact]
        public void SidebarOpensItsPagesAndOverlayClosesIt()
        {
            // Tapping the overlay closes the sidebar, so the first screen must lack a SidebarMenu
            // line. Menu(2) is Games, and each later menu pick must log exactly one page in the
            // expected order.
            string screen = Stand.Run(Stand.NewData(), "click SidebarToggleButton", "tap SidebarOverlay", "screen",
                Stand.Menu(2), "screen", Stand.Menu(9), Stand.Menu(10), Stand.Menu(11), Stand.Menu(0));

            Assert.DoesNotContain("SidebarMenu:", screen);
            Assert.Contains("PageTitle: Games", screen);
            Assert.Equal(new[] { "[page] MainPage", "[page] CategoryPage", "[page] DependenciesPage", "[page] SettingsPage", "[page] AccountPage", "[page] MainPage" }, Lines(screen, "[page]"));
        }

        [Fact]
        public void CategoryShowsOneTilePerTitleAndOpensNewestVersion()
        {
            string screen = Stand.Run(Stand.NewData(), Stand.Menu(1), "screen", "item ProgramsGridView 0", "screen");

            Assert.Contains("PageTitle: Puzzles", screen);
            Assert.Equal(new[] { "ProgramsGridView: Puzzle Quest | Brainy Games", "ProgramsGridView: Sudoku Master | Brainy Games" }, Lines(screen, "ProgramsGridView"));
            Assert.Contains("VersionText: Version: 2.0.0.0", screen);
            Assert.Contains("AlertText: Needs the VCLibs Runtime dependency.", screen);
        }

        [Fact]
        public void CategoryAndSearchShowTheirErrorWhenServiceFails()
        {
            string data = Stand.NewData(baseApiUrl: Stand.ServiceUrl + "missing/");

            string screen = Stand.Run(data, Stand.Menu(3), "screen", "click SearchToggleButton", "type TopSearchBox racer", "click SearchButton", "screen");
            // This service answers every request with a JSON error status, so the category page
            // should show the same error and leave no "(loading)" line behind.
            string refused = Stand.Run(Stand.NewData(baseApiUrl: Stand.Answering("{\"status\":\"error\"}")), Stand.Menu(3), "screen");

            // The category error is expected in Russian and the search error in English, so the
            // two pages report failures with different texts.
            Assert.Contains("ErrorTextBlock: Не удалось загрузить приложения. Проверьте интернет-соединение.", screen);
            Assert.Contains("ErrorTextBlock: Failed to load programs:", screen);
            Assert.Contains("ErrorTextBlock: Не удалось загрузить приложения. Проверьте интернет-соединение.", refused);
            Assert.DoesNotContain("(loading)", refused);
        }

        [Fact]
        public void SearchShowsResultsInServiceOrderAndOpensApp()
        {
            // The first SearchButton click comes before any text is typed. Single on the
            // SearchPage lines then requires that this click opened no page.
            string screen = Stand.Run(Stand.NewData(), "click SearchToggleButton", "click SearchButton",
                "type TopSearchBox er", "click SearchButton", "screen", "item ProgramsGridView 1", "screen");

            Assert.Single(Lines(screen, "[page] SearchPage"));
            Assert.Contains("PageTitle: er", screen);
            // The rows must keep the order the service returns, not an alphabetical one.
            Assert.Equal(new[] { "ProgramsGridView: Sudoku Master | Brainy Games", "ProgramsGridView: Road Racer | Speed Studio", "ProgramsGridView: Web Surfer | Net Works", "ProgramsGridView: Office Writer | Docs Team" },
                Lines(screen, "ProgramsGridView"));
            Assert.Contains("TitleText: Road Racer", screen);
        }

        [Fact]
        public void AppPageShowsEntryAndCommentsAndInstallOpensInstaller()
        {
            string screen = Stand.Run(Stand.NewData(), "tap BannerItemControl 0", "screen", "click InstallButton", "screen");

            foreach (string line in new[] { "TitleText: Puzzle Quest", "IconImage: https://img.example/puzzlequest/icon.png", "PublisherText: Publisher: Brainy Games",
                "VersionText: Version: 1.0.0.0", "OsText: OS: Windows 10 Mobile", "DescriptionText: Match tiles and solve a hundred puzzles.",
                "Screenshot3Image: https://img.example/puzzlequest/3.png", "CommentsListView: bob | Nice puzzles. | 4", "[page] Protocol_install", "FileNameText: PuzzleQuest_1.0.0.0.appx" })
            {
                Assert.Contains(line, screen);
            }
            Assert.DoesNotContain("AlertText", screen);
        }

        [Fact]
        public void CommentNeedsSignInAndTextThenShows()
        {
            // A fresh Guid makes the text unique, so the final assertion cannot match a comment
            // from an earlier run against the same service.
            string text = "Comment " + Guid.NewGuid().ToString("N");

            // The first attempt comes before sign-in, and the second has an empty text box.
            // StarsComboBox index 2 must give 3 stars in the listed row.
            string screen = Stand.Run(Stand.NewData(), "tap BannerItemControl 2", "type CommentTextBox " + text, "click AddCommentButton",
                Stand.Menu(11), "type LoginTextBox alice", "type PasswordBox wonderland", "click LoginButton",
                Stand.Menu(0), "tap BannerItemControl 2", "click AddCommentButton", "type CommentTextBox " + text, "select StarsComboBox 2", "click AddCommentButton", "screen");

            Assert.Contains("[dialog] Error: Please log in to leave a comment", screen);
            Assert.Contains("[dialog] Error: Please enter the comment text", screen);
            Assert.Contains("CommentsListView: alice | " + text + " | 3", screen);
        }

        [Fact]
        public void DependenciesListsDependencyEntriesAndOpensInstaller()
        {
            // Row 1 is Native Framework, whose installer should open with its package file name.
            string screen = Stand.Run(Stand.NewData(), Stand.Menu(9), "screen", "item DependenciesListView 1", "screen");

            Assert.Contains("PageTitle: Dependencies", screen);
            Assert.Equal(new[] { "DependenciesListView: VCLibs Runtime | 14.0.0.0", "DependenciesListView: Native Framework | 2.2.0.0" }, Lines(screen, "DependenciesListView"));
            Assert.Contains("FileNameText: NativeFramework_2.2.0.0.appx", screen);
        }
    }
}
