// Stand-in of the UWP application host: Application, Window and the UI thread. Start runs the app
// headless, activates it from the command line and then reads commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams
    {
    }

    public class Application
    {
        internal static Application Current;

        public Application()
        {
            Current = this;
        }

        protected internal virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        protected internal virtual void OnActivated(IActivatedEventArgs args)
        {
        }

        protected internal virtual void OnFileActivated(FileActivatedEventArgs args)
        {
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        public static void Start(ApplicationInitializationCallback callback)
        {
            Host.Run(callback);
        }
    }

    public sealed class Window
    {
        private UIElement _content;

        public static Window Current { get; internal set; }

        /// <summary>
        /// Nothing in this stub raises SizeChanged, whereas UWP raises it whenever the window is
        /// resized.
        /// </summary>
        public event EventHandler<WindowSizeChangedEventArgs> SizeChanged;

        public UIElement Content
        {
            get => _content;
            set
            {
                _content?.SetLoaded(false);
                _content = value;
                _content?.SetLoaded(true);
            }
        }

        /// <summary>
        /// Activate does nothing here, whereas UWP shows the window and brings it to the
        /// foreground.
        /// </summary>
        public void Activate()
        {
        }
    }

    public sealed class DispatcherTimer
    {
        // Таймеры, которые идут, держатся здесь, как их держит диспетчер
        private static readonly List<DispatcherTimer> Running = new List<DispatcherTimer>();
        private Timer _timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        /// <summary>
        /// Tick is posted to the SynchronizationContext that is current at Start. A second Start
        /// adds a second timer, whereas UWP restarts the timer that is already running.
        /// </summary>
        public void Start()
        {
            var context = SynchronizationContext.Current;
            _timer = new Timer(_ => context.Post(__ => Tick?.Invoke(this, null), null), null, Interval, Interval);
            lock (Running)
            {
                Running.Add(this);
            }
        }
    }

    /// <summary>
    /// The UI thread: posted work runs in order, and running async void operations are counted, so
    /// the host knows when the UI is idle.
    /// </summary>
    internal sealed class UiContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Work, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private int _operations;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        public override SynchronizationContext CreateCopy() => this;

        public void RunUntilIdle()
        {
            while (true)
            {
                if (_queue.TryTake(out var item, 20))
                {
                    Host.Guard(() => item.Work(item.State));
                }
                else if (_queue.Count == 0 && Volatile.Read(ref _operations) == 0)
                {
                    return;
                }
            }
        }
    }

    internal static class Host
    {
        internal static UiContext Context;

        internal static void Run(ApplicationInitializationCallback callback)
        {
            Context = new UiContext();
            SynchronizationContext.SetSynchronizationContext(Context);
            Window.Current = new Window();
            string argument = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
            Guard(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                if (argument == null)
                {
                    Application.Current.OnLaunched(new LaunchActivatedEventArgs());
                }
                else if (File.Exists(argument))
                {
                    Application.Current.OnFileActivated(new FileActivatedEventArgs(new StorageFile(Path.GetFullPath(argument))));
                }
                else
                {
                    Application.Current.OnActivated(new ProtocolActivatedEventArgs(new Uri(argument)));
                }
            });
            Context.RunUntilIdle();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Guard(() => Execute(line.Trim()));
                Context.RunUntilIdle();
            }
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[error] " + (ex.InnerException ?? ex).Message);
            }
        }

        private static void Execute(string line)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            if (words[0] == "screen")
            {
                var text = new StringBuilder();
                Print(Window.Current.Content, 0, text);
                Console.Write(text);
                return;
            }
            if (words.Length < 2)
            {
                throw new ArgumentException("usage: " + words[0] + " NAME ...");
            }
            int number = words.Length > 2 && int.TryParse(words[2], out int n) ? n : 0;
            switch (words[0])
            {
                case "click":
                    ((Button)Find(words[1], number)).RaiseClick();
                    break;
                case "tap":
                    Find(words[1], number).RaiseTapped();
                    break;
                case "type":
                    var element = Find(words[1], 0);
                    string text = words.Length > 2 ? words[2] : "";
                    if (element is PasswordBox passwordBox)
                    {
                        passwordBox.Password = text;
                    }
                    else
                    {
                        ((TextBox)element).Text = text;
                    }
                    break;
                case "select":
                    ((Selector)Find(words[1], 0)).SelectedIndex = number;
                    break;
                case "item":
                    var list = (ListViewBase)Find(words[1], 0);
                    list.RaiseItemClick(list.ShownItems[number]);
                    break;
                default:
                    throw new ArgumentException("unknown command " + words[0]);
            }
        }

        private static string Label(UIElement element)
        {
            string name = (element as FrameworkElement)?.Name;
            return string.IsNullOrEmpty(name) ? element.GetType().Name : name;
        }

        private static IEnumerable<UIElement> Visible(UIElement element)
        {
            if (element == null || element.Visibility == Visibility.Collapsed)
            {
                yield break;
            }
            yield return element;
            foreach (var child in element.VisualChildren.ToList())
            {
                foreach (var visible in Visible(child))
                {
                    yield return visible;
                }
            }
        }

        private static UIElement Find(string name, int index)
        {
            return Visible(Window.Current.Content).Where(e => Label(e) == name || e.GetType().Name == name).ElementAtOrDefault(index)
                ?? throw new ArgumentException("no visible element " + name + " " + index);
        }

        internal static void Print(UIElement element, int depth, StringBuilder text)
        {
            if (element == null || element.Visibility == Visibility.Collapsed)
            {
                return;
            }
            string shown = element.Show();
            if (shown == null)
            {
                foreach (var child in element.VisualChildren.ToList())
                {
                    Print(child, depth, text);
                }
                return;
            }
            foreach (string line in shown.Split('\n'))
            {
                text.Append(' ', depth * 2).Append(Label(element)).Append(": ").AppendLine(line);
            }
        }

        /// <summary>The texts of the visible TextBlocks under an element, joined.</summary>
        internal static string Texts(UIElement element, string separator)
        {
            return string.Join(separator, Visible(element).OfType<TextBlock>().Select(t => t.Show()).Where(t => t != null));
        }
    }
}

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public sealed class CoreDispatcher
    {
        internal static readonly CoreDispatcher Main = new CoreDispatcher();

        /// <summary>
        /// The priority is ignored, so every callback joins the end of one queue, whereas UWP runs
        /// higher-priority work first.
        /// </summary>
        public global::System.Threading.Tasks.Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new global::System.Threading.Tasks.TaskCompletionSource();
            Windows.UI.Xaml.Host.Context.Post(_ =>
            {
                try
                {
                    agileCallback();
                    done.SetResult();
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            return done.Task;
        }
    }

    public sealed class WindowSizeChangedEventArgs
    {
        public Size Size { get; internal set; }
    }
}

namespace Windows.Foundation
{
    public struct Size
    {
        public double Width { get; set; }
    }
}
