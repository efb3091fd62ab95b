/*
 * Sends each way of starting the app (a normal launch, a protocol link or an opened package file)
 * into one shared root Frame. A launch shows MainPage. Protocol and file activation always open
 * Protocol_install, passing either the link text or the StorageFile. GetRootFrame creates that
 * frame on first use, so any handler may run first.
 */
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WinArchive
{
    /// <summary>
    /// Точка входа: Windows вызывает App при запуске, по ссылке протокола и при открытии файла .appx/.appxbundle.
    /// </summary>
    sealed partial class App : Application
    {
        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Frame rootFrame = GetRootFrame();
            // When the app is launched again and the frame already holds a page, that page stays
            // on screen and MainPage is not reopened.
            if (rootFrame.Content == null)
            {
                rootFrame.Navigate(typeof(MainPage), e.Arguments);
            }
            Window.Current.Activate();
        }

        protected override void OnActivated(IActivatedEventArgs args)
        {
            if (args.Kind == ActivationKind.Protocol)
            {
                // Ссылка вида winarchive:url=... — на страницу установки уходит текст после схемы
                var protocolArgs = (ProtocolActivatedEventArgs)args;
                // For winarchive:url=abc the scheme is 10 characters long, so Substring(11) skips
                // it and the colon and passes on url=abc.
                string link = protocolArgs.Uri.OriginalString.Substring(protocolArgs.Uri.Scheme.Length + 1);
                GetRootFrame().Navigate(typeof(Protocol_install), link);
                Window.Current.Activate();
            }
        }

        protected override void OnFileActivated(FileActivatedEventArgs args)
        {
            // Only the first activated item is used, and only if it is a file; any further files
            // are ignored.
            if (args.Files.Count > 0 && args.Files[0] is StorageFile file)
            {
                GetRootFrame().Navigate(typeof(Protocol_install), file);
                Window.Current.Activate();
            }
        }

        private Frame GetRootFrame()
        {
            Frame rootFrame = Window.Current.Content as Frame;
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }
            return rootFrame;
        }
    }
}
