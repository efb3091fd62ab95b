using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WinArchive.Tests
{
    /// <summary>
    /// Runs the app as Windows would start it (Program.Main, through Application.Start) against the
    /// service stand-in, on a data folder of its own, feeding the host's commands on standard input.
    /// </summary>
    internal static class Stand
    {
        /// <summary>
        /// Static fields start in the order written; StartService reads Root and Configuration, so
        /// these two must stay above ServiceUrl.
        /// </summary>
        private static readonly string Root = FindRoot();
        /// <summary>
        /// The name of the folder above the test output folder, such as Debug for
        /// bin/Debug/net10.0. It is used to find the app and server builds of the same
        /// configuration.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        public static readonly string ServiceUrl = StartService();

        /// <summary>
        /// Gives two commands in one string. Start joins commands with newlines, so Menu(11)
        /// becomes two input lines: open the sidebar, then select item 11.
        /// </summary>
        public static string Menu(int item) => "click SidebarToggleButton\nselect SidebarMenu " + item;

        /// <summary>A fresh LocalApplicationData; configured, its settings point the app at the service stand-in.</summary>
        public static string NewData(bool configured = true, string baseApiUrl = null)
        {
            // Each call makes a new temporary folder, so tests share no state unless they pass the
            // same folder.
            string folder = Directory.CreateTempSubdirectory("winarchive-").FullName;
            if (configured)
            {
                // Packages/WinArchive is also where InstallTests finds LocalState.
                string app = Directory.CreateDirectory(Path.Combine(folder, "Packages", "WinArchive")).FullName;
                File.WriteAllText(Path.Combine(app, "settings.json"), JsonConvert.SerializeObject(new
                {
                    BaseApiUrl = baseApiUrl ?? ServiceUrl,
                    ZeMuApiUrl = ServiceUrl + "get-info/",
                    ZeMuApiKey = "test-api-key"
                }));
            }
            return folder;
        }

        public static string Run(string data, params string[] commands) => Start(null, data, commands);

        public static string Start(string argument, string data, params string[] commands)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(Root, "src", "bin", Configuration, "net10.0", "WinArchive.dll"));
            if (argument != null)
            {
                info.ArgumentList.Add(argument);
            }
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so the app keeps its
            // data in the given folder.
            info.Environment["XDG_DATA_HOME"] = data;
            info.Environment["HTTP_PROXY"] = ServiceUrl;
            info.Environment["NO_PROXY"] = "127.0.0.1";
            info.Environment["LANG"] = "en_US.UTF-8";
            using var process = Process.Start(info);
            // Output is read while the commands are written, so a full output pipe cannot stall
            // the app before the input is sent.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            // Closing the input tells the app there are no more commands.
            process.StandardInput.Close();
            // A run that passes 60 seconds is killed, and whatever it printed so far is returned.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
            }
            return output.Result;
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        /// <summary>A service of its own that answers every request with the given JSON; returns its URL.</summary>
        public static string Answering(string json)
        {
            // Each call starts a separate listener on a new port. Its background thread does not
            // keep the test process alive.
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartService()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(Root, "stubs", "Server", "bin", Configuration, "net10.0", "Server.dll"));
            info.ArgumentList.Add("--urls");
            info.ArgumentList.Add(url);
            info.ArgumentList.Add("--Logging:LogLevel:Default=Warning");
            var server = Process.Start(info);
            // Stops the server when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
            using var client = new HttpClient();
            // Polls for up to 300 tries of 100 ms, about 30 seconds. A refused connection or a
            // failed status makes Wait throw an AggregateException, so only a successful answer
            // ends the wait.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    client.GetStringAsync(url + "get_app_info.php").Wait();
                    return url;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the service stand-in did not start");
        }
    }
}
