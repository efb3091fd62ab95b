/*
 * Tests the private GroupByTitleAndPublisher of CategoryPage directly through reflection, without
 * starting the app. It checks how tiles are keyed, in what order they come, and how versions are
 * sorted within a tile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace WinArchive.Tests
{
    public class GroupingTests
    {
        private static List<CategoryPage.GroupedAppData> Group(List<AppData> apps, string category)
        {
            // GetUninitializedObject creates the page without running its constructor, so no XAML
            // is loaded. The method under test must therefore not touch fields the constructor
            // would set.
            var page = RuntimeHelpers.GetUninitializedObject(typeof(CategoryPage));
            var method = typeof(CategoryPage).GetMethod("GroupByTitleAndPublisher", BindingFlags.Instance | BindingFlags.NonPublic);
            return (List<CategoryPage.GroupedAppData>)method.Invoke(page, new object[] { apps, category });
        }

        private static AppData App(string title, string publisher, string type, string version) =>
            new AppData { Title = title, Publisher = publisher, Type = type, AppVersion = version };

        [Fact]
        public void GroupsOneTilePerTitleAndPublisherOfTheCategory()
        {
            var apps = new List<AppData>
            {
                App("Chess", "Kings", "Games", "1.0.0.0"),
                App("Notes", "Paper", "Office Software", "1.0.0.0"),
                App("Chess", "Kings", "Games", "3.0.0.0"),
                App("Chess", "Queens", "Games", "1.0.0.0"),
                App("Chess", "Kings", "Games", "2.0.0.0"),
                App("Cards", "Kings", "Games", "1.0.0.0")
            };

            var games = Group(apps, "Games");
            var all = Group(apps, null);

            // Tiles come in the order each title and publisher pair first appears. Chess by Queens
            // stays apart from Chess by Kings, and Notes is dropped because it is in another
            // category.
            Assert.Equal(new[] { "Chess/Kings", "Chess/Queens", "Cards/Kings" }, games.Select(g => g.Title + "/" + g.Publisher));
            // Versions are stored as 1.0, 3.0 and 2.0 but must come out newest first.
            Assert.Equal(new[] { "3.0.0.0", "2.0.0.0", "1.0.0.0" }, games[0].Versions.Select(v => v.AppVersion));
            // A null category keeps apps of every type, with Notes placed where it first appears.
            Assert.Equal(new[] { "Chess/Kings", "Notes/Paper", "Chess/Queens", "Cards/Kings" }, all.Select(g => g.Title + "/" + g.Publisher));
        }
    }
}
