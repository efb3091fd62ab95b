/*
 * Covers the install page reached three ways: from an app page, from a winarchive:url= protocol
 * link, and from an .appx file opened at start. Runs share one data folder, so an install done in
 * one run is seen as installed in the next.
 */
using System.IO;
using System.Net.Http;
using Xunit;

namespace WinArchive.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallFromAppPageThenUninstallFromProtocolLink()
        {
            string data = Stand.NewData();

            // On the app page the first InstallButton click opens the installer page, and the
            // second click installs there.
            string install = Stand.Run(data, "tap BannerItemControl 2", "click InstallButton", "click InstallButton", "screen");
            // Starting with a link to the package installed just before should offer Uninstall;
            // clicking it should uninstall.
            string uninstall = Stand.Start("winarchive:url=" + Stand.ServiceUrl + "packages/OfficeWriter_1.0.0.0.appx", data, "screen", "click InstallButton", "screen");
            // The query string must be left out of the shown file name.
            string withQuery = Stand.Start("winarchive:url=" + Stand.ServiceUrl + "packages/ChatNow_2.5.0.0.appx?source=catalog", data, "click InstallButton", "screen");

            Assert.Contains("StatusText: Installation completed!", install);
            Assert.Contains("InstallButton: (Uninstall)", install);
            // The installed package must be copied under the data folder, because Stand points
            // LocalApplicationData there.
            Assert.True(File.Exists(Path.Combine(data, "Packages", "WinArchive", "LocalState", "OfficeWriter_1.0.0.0.appx")));
            Assert.Contains("[page] Protocol_install", uninstall);
            Assert.Contains("InstallButton: (Uninstall)", uninstall);
            Assert.EndsWith("InstallButton: (Install)\nStatusText: Application successfully uninstalled!\n", uninstall);
            Assert.Contains("FileNameText: ChatNow_2.5.0.0.appx\n", withQuery);
            Assert.Contains("StatusText: Installation completed!", withQuery);
        }

        [Fact]
        public void InstallFromOpenedFile()
        {
            string data = Stand.NewData();
            string file = Path.Combine(data, "RoadRacer_1.2.0.0.appx");
            using (var client = new HttpClient())
            {
                File.WriteAllBytes(file, client.GetByteArrayAsync(Stand.ServiceUrl + "packages/RoadRacer_1.2.0.0.appx").Result);
            }

            string screen = Stand.Start(file, data, "screen", "click InstallButton", "screen");
            string other = Path.Combine(data, "RoadRacerPro_1.0.0.0.appx");
            File.WriteAllText(other, "not a package");
            // This file shares the RoadRacer prefix but is not a package, so it must still offer
            // Install. Its failed install must not change the installed state of RoadRacer checked
            // next.
            string sharedPrefix = Stand.Start(other, data, "screen", "click InstallButton");
            string again = Stand.Start(file, data, "screen");

            Assert.Contains("FileNameText: RoadRacer_1.2.0.0.appx", screen);
            Assert.Contains("StatusText: Installation completed!", screen);
            Assert.Contains("InstallButton: (Install)", sharedPrefix);
            Assert.Contains("InstallButton: (Uninstall)", again);
        }

        [Fact]
        public void MissingFileFailedDownloadAndNoPackageEndInTheirMessages()
        {
            string data = Stand.NewData();
            string notPackage = Path.Combine(data, "Notes_1.0.0.0.appx");
            File.WriteAllText(notPackage, "not a package");

            // A protocol link without a url should end in the file-not-found dialog.
            string missing = Stand.Start("winarchive:", data, "click InstallButton");
            // The service has no such package, so the status should carry the HTTP NotFound code.
            string failed = Stand.Start("winarchive:url=" + Stand.ServiceUrl + "packages/Unknown_1.0.0.0.appx", data, "click InstallButton", "screen");
            string invalid = Stand.Start(notPackage, data, "click InstallButton", "screen");

            Assert.Contains("[dialog] Error: Installation file not found.", missing);
            Assert.Contains("StatusText: Error: File download error: NotFound", failed);
            Assert.Contains("StatusText: Installation failed: The file is not a valid app package", invalid);
            Assert.Contains("InstallButton: (Install)", invalid);
        }
    }
}
