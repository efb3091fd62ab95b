// Stand-in of the Windows platform services that src/ calls: activation, app data and settings,
// storage files, the app's package, the device's package store, languages, launcher and dialogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind
    {
        Launch = 0,
        File = 3,
        Protocol = 4
    }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.Launch;

        /// <summary>
        /// Arguments is always empty, whereas UWP passes the launch arguments of the tile, toast or
        /// command that started the app.
        /// </summary>
        public string Arguments => "";
    }

    public sealed class ProtocolActivatedEventArgs : IActivatedEventArgs
    {
        internal ProtocolActivatedEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public ActivationKind Kind => ActivationKind.Protocol;

        public Uri Uri { get; }
    }

    public sealed class FileActivatedEventArgs : IActivatedEventArgs
    {
        internal FileActivatedEventArgs(StorageFile file)
        {
            Files = new IStorageItem[] { file };
        }

        public ActivationKind Kind => ActivationKind.File;

        public IReadOnlyList<IStorageItem> Files { get; }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet
    {
        object this[string key] { get; set; }

        bool ContainsKey(string key);

        bool Remove(string key);
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private static ApplicationData _current;

        /// <summary>&lt;LocalApplicationData&gt;/Packages: the device's packages and their data.</summary>
        internal static string Packages => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Packages");

        internal static string Root => Path.Combine(Packages, Package.Current.Id.Name);

        public static ApplicationData Current => _current ??= new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder(Directory.CreateDirectory(Path.Combine(Root, "LocalState")).FullName);

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer(Path.Combine(Root, "settings.json"));
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file)
        {
            Values = new SettingsValues(file);
        }

        public IPropertySet Values { get; }

        /// <summary>The values, written to a JSON file on every change so that they outlive the run.</summary>
        private sealed class SettingsValues : IPropertySet
        {
            private readonly string _file;
            private readonly Dictionary<string, object> _values;

            public SettingsValues(string file)
            {
                _file = file;
                // Values are read back through Json.NET, so after a restart a stored int comes
                // back as a long and other types may change, unlike UWP, which keeps each value's
                // type.
                _values = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
            }

            public object this[string key]
            {
                get => _values.TryGetValue(key, out var value) ? value : null;
                set
                {
                    _values[key] = value;
                    Save();
                }
            }

            public bool ContainsKey(string key) => _values.ContainsKey(key);

            public bool Remove(string key)
            {
                bool removed = _values.Remove(key);
                Save();
                return removed;
            }

            private void Save() => File.WriteAllText(_file, JsonConvert.SerializeObject(_values));
        }
    }

    public enum CreationCollisionOption
    {
        ReplaceExisting = 1
    }

    public interface IStorageItem
    {
    }

    public sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Name => global::System.IO.Path.GetFileName(Path);

        public string Path { get; }

        /// <summary>ms-appx:/// is the app's output folder.</summary>
        public static Task<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            string path = global::System.IO.Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.TrimStart('/'));
            return File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException("Not found", path));
        }

        public Task<BasicProperties> GetBasicPropertiesAsync() => Task.FromResult(new BasicProperties((ulong)new FileInfo(Path).Length));
    }

    public sealed class StorageFolder
    {
        private readonly string Path;

        internal StorageFolder(string path)
        {
            Path = path;
        }

        /// <summary>Refuses, as Windows does, a name with a character that Windows file names can't hold.</summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            if (desiredName.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0)
            {
                return Task.FromException<StorageFile>(new ArgumentException("The filename, directory name, or volume label syntax is incorrect."));
            }
            string path = global::System.IO.Path.Combine(Path, desiredName);
            File.WriteAllBytes(path, Array.Empty<byte>());
            return Task.FromResult(new StorageFile(path));
        }
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file) => File.ReadAllTextAsync(file.Path);
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile windowsRuntimeFile) =>
            Task.FromResult<Stream>(File.Open(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.Write));
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;

        internal static PackageVersion Parse(string text)
        {
            ushort[] parts = text.Split('.').Select(ushort.Parse).Concat(new ushort[4]).ToArray();
            return new PackageVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Revision = parts[3] };
        }

        public override string ToString() => Major + "." + Minor + "." + Build + "." + Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(XElement identity)
        {
            Name = (string)identity.Attribute("Name");
            Version = PackageVersion.Parse((string)identity.Attribute("Version") ?? "0.0.0.0");
        }

        public string Name { get; }

        public PackageVersion Version { get; }

        public string FullName => Name + "_" + Version;
    }

    public sealed class Package
    {
        private static Package _current;

        internal Package(XElement identity)
        {
            Id = new PackageId(identity);
        }

        /// <summary>The app's own package, read from the Package.appxmanifest beside it.</summary>
        public static Package Current => _current ??= new Package(Identity(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Package.appxmanifest"))));

        public PackageId Id { get; }

        internal static XElement Identity(XDocument manifest) => manifest.Descendants().First(e => e.Name.LocalName == "Identity");
    }
}

namespace Windows.Management.Deployment
{
    public enum DeploymentOptions
    {
        None = 0,
        ForceApplicationShutdown = 1,
        DevelopmentMode = 2
    }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(string errorText)
        {
            ErrorText = errorText;
        }

        public string ErrorText { get; }
    }

    /// <summary>The device's package store, kept as the Identity elements of the installed packages in a JSON file.</summary>
    public sealed class PackageManager
    {
        private static string Store => Path.Combine(ApplicationData.Packages, "packages.json");

        public IEnumerable<Package> FindPackages() => Load().Select(x => new Package(XElement.Parse(x)));

        /// <summary>
        /// The dependency URIs and deployment options are ignored. Nothing is installed, and only
        /// the manifest is checked: its Identity is recorded and replaces any package of the same
        /// name. UWP would deploy the package itself.
        /// </summary>
        public Task<DeploymentResult> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            XElement identity;
            try
            {
                using (var archive = ZipFile.OpenRead(packageUri.LocalPath))
                {
                    var manifest = archive.GetEntry("AppxManifest.xml") ?? archive.GetEntry("AppxMetadata/AppxBundleManifest.xml")
                        ?? throw new InvalidDataException("the package has no AppxManifest.xml");
                    using (var stream = manifest.Open())
                    {
                        identity = Package.Identity(XDocument.Load(stream));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is global::System.Xml.XmlException || ex is InvalidOperationException)
            {
                return Task.FromResult(new DeploymentResult("The file is not a valid app package: " + ex.Message));
            }
            var stored = new XElement("Identity", identity.Attributes().Where(a => !a.IsNamespaceDeclaration));
            var packages = Load().Where(x => new Package(XElement.Parse(x)).Id.Name != (string)stored.Attribute("Name")).ToList();
            packages.Add(stored.ToString());
            Save(packages);
            return Task.FromResult(new DeploymentResult(""));
        }

        public Task<DeploymentResult> RemovePackageAsync(string packageFullName)
        {
            var packages = Load();
            int removed = packages.RemoveAll(x => new Package(XElement.Parse(x)).Id.FullName == packageFullName);
            Save(packages);
            return Task.FromResult(new DeploymentResult(removed == 0 ? "Package " + packageFullName + " is not installed." : ""));
        }

        private static List<string> Load() => File.Exists(Store) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(Store)) : new List<string>();

        private static void Save(List<string> packages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Store));
            File.WriteAllText(Store, JsonConvert.SerializeObject(packages, Formatting.Indented));
        }
    }
}

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        private static string File => Path.Combine(ApplicationData.Root, "language");

        /// <summary>"" until set, and kept like a setting.</summary>
        public static string PrimaryLanguageOverride
        {
            get => global::System.IO.File.Exists(File) ? global::System.IO.File.ReadAllText(File) : "";
            set
            {
                Directory.CreateDirectory(ApplicationData.Root);
                global::System.IO.File.WriteAllText(File, value);
            }
        }
    }
}

namespace Windows.System.UserProfile
{
    /// <summary>
    /// Languages holds one entry chosen from the LANG variable, ru-RU or en-US, unlike UWP, which
    /// returns the user's whole ordered list from the system settings.
    /// </summary>
    public static class GlobalizationPreferences
    {
        /// <summary>The user's language, from LANG.</summary>
        public static IReadOnlyList<string> Languages =>
            new[] { (Environment.GetEnvironmentVariable("LANG") ?? "").StartsWith("ru") ? "ru-RU" : "en-US" };
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>
        /// Nothing is opened: the URI is printed and true is returned, whereas UWP hands it to the
        /// default app and reports whether that worked.
        /// </summary>
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            Console.WriteLine("[launch] " + uri);
            return Task.FromResult(true);
        }
    }
}

namespace Windows.System.Display
{
    public sealed class DisplayRequest
    {
    }
}

namespace Windows.UI
{
    public struct Color
    {
        internal byte A;
        internal byte R;
        internal byte G;
        internal byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.UI.Popups
{
    public interface IUICommand
    {
    }

    public sealed class UICommand : IUICommand
    {
        internal readonly string Label;

        public UICommand(string label)
        {
            Label = label;
        }
    }

    public sealed class MessageDialog
    {
        private readonly string Content;

        public MessageDialog(string content)
        {
            Content = content;
        }

        public string Title { get; set; }

        public IList<IUICommand> Commands { get; } = new List<IUICommand>();

        /// <summary>Headless, the dialog is printed and its first command is taken at once.</summary>
        public Task<IUICommand> ShowAsync()
        {
            // No dialog waits for the user: the first command is returned at once, and an empty
            // Commands list gives null, whereas UWP shows a Close button and returns that command.
            Console.WriteLine("[dialog] " + Title + ": " + Content);
            return Task.FromResult(Commands.FirstOrDefault());
        }
    }
}
