// Stand-in of the UWP XAML element tree (Windows.UI.Xaml, .Controls, .Documents, .Media, .Navigation):
// headless elements that keep their state, raise their events and show themselves as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1
    }

    public enum FocusState
    {
        Programmatic = 3
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
    }

    public class DependencyObject
    {
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
    }

    /// <summary>A list that hands each added item to its owner.</summary>
    internal sealed class OwnedList<T> : Collection<T>
    {
        private readonly Action<T> _added;

        public OwnedList(Action<T> added)
        {
            _added = added;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _added(item);
        }
    }

    public class UIElement : DependencyObject
    {
        internal UIElement Parent;
        internal bool IsLoaded;

        public Visibility Visibility { get; set; }

        public Transform RenderTransform { get; set; }

        public event EventHandler<TappedRoutedEventArgs> Tapped;

        internal virtual IEnumerable<UIElement> VisualChildren => Enumerable.Empty<UIElement>();

        /// <summary>What the element shows on the screen, or null when it shows nothing itself.</summary>
        internal virtual string Show() => null;

        /// <summary>
        /// Here Tapped reaches only this element's own handlers. In Windows it is a routed event
        /// that bubbles up through the parents.
        /// </summary>
        internal void RaiseTapped() => Tapped?.Invoke(this, new TappedRoutedEventArgs());

        internal void Adopt(object child)
        {
            if (child is UIElement element)
            {
                element.Parent = this;
                (element as FrameworkElement)?.UpdateBindings();
                element.SetLoaded(IsLoaded);
            }
        }

        internal void SetLoaded(bool loaded)
        {
            if (IsLoaded == loaded)
            {
                return;
            }
            IsLoaded = loaded;
            foreach (var child in VisualChildren.ToList())
            {
                child.SetLoaded(loaded);
            }
            (this as FrameworkElement)?.RaiseLoaded(loaded);
        }
    }

    public class FrameworkElement : UIElement
    {
        private object _dataContext;
        private bool _hasDataContext;
        private object _bindingSource;
        private List<(PropertyInfo Property, string Path)> _bindings;

        public string Name { get; set; }

        public double Width { get; set; }

        /// <summary>
        /// This is always 0 here, since nothing is laid out; in Windows it is the rendered width
        /// after layout.
        /// </summary>
        public double ActualWidth => 0;

        public double ActualHeight => 0;

        public object Tag { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public object DataContext
        {
            get => _hasDataContext ? _dataContext : (Parent as FrameworkElement)?.DataContext;
            set
            {
                _dataContext = value;
                _hasDataContext = true;
                UpdateBindings();
            }
        }

        public event EventHandler<RoutedEventArgs> Loaded;

        public event EventHandler<RoutedEventArgs> Unloaded;

        /// <summary>
        /// This event is never raised in this stub, whereas Windows raises it whenever layout
        /// changes the element's size.
        /// </summary>
        public event EventHandler<SizeChangedEventArgs> SizeChanged;

        internal void RaiseLoaded(bool loaded) => (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());

        internal void AddBinding(PropertyInfo property, string path)
        {
            (_bindings ??= new List<(PropertyInfo, string)>()).Add((property, path));
        }

        /// <summary>Refreshes the one-way bindings of this element and of everything under it.</summary>
        internal void UpdateBindings()
        {
            ApplyBindings();
            foreach (var child in VisualChildren.OfType<FrameworkElement>().ToList())
            {
                child.UpdateBindings();
            }
        }

        private void ApplyBindings()
        {
            if (_bindings == null)
            {
                return;
            }
            object source = DataContext;
            if (!ReferenceEquals(source, _bindingSource))
            {
                if (_bindingSource is INotifyPropertyChanged old)
                {
                    old.PropertyChanged -= OnSourceChanged;
                }
                if (source is INotifyPropertyChanged observed)
                {
                    observed.PropertyChanged += OnSourceChanged;
                }
                _bindingSource = source;
            }
            foreach (var (property, path) in _bindings)
            {
                object value = path.Split('.', StringSplitOptions.RemoveEmptyEntries)
                    .Aggregate(source, (o, name) => o?.GetType().GetProperty(name)?.GetValue(o));
                XamlLoader.TrySet(this, property, value);
            }
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e) => ApplyBindings();
    }

    public sealed class ResourceDictionary : Dictionary<object, object>
    {
    }

    public sealed class DataTemplate : DependencyObject
    {
        internal XElement Xaml;

        internal FrameworkElement Build(object item)
        {
            var root = (FrameworkElement)XamlLoader.Build(Xaml, null);
            root.DataContext = item;
            return root;
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public sealed class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }
}

namespace Windows.UI.Xaml.Documents
{
    public class TextElement : DependencyObject
    {
        public string Name { get; set; }
    }

    public class Inline : TextElement
    {
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }
}

namespace Windows.UI.Xaml.Media
{
    public class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        internal readonly Color Color;

        public SolidColorBrush(Color color)
        {
            Color = color;
        }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class Transform : DependencyObject
    {
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference) => (reference as UIElement)?.Parent;
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        internal readonly Uri UriSource;

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public event EventHandler<object> Completed;

        internal void RaiseCompleted() => Completed?.Invoke(this, null);
    }

    public sealed class DoubleAnimation : Timeline
    {
    }

    public sealed class Storyboard : Timeline
    {
        public IList<Timeline> Children { get; } = new List<Timeline>();

        /// <summary>Headless, an animation has nothing to run: it completes on the next turn of the UI thread.</summary>
        public void Begin()
        {
            SynchronizationContext.Current.Post(_ => RaiseCompleted(), null);
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class RangeBase : Control
    {
        public double Value { get; set; }
    }

    public class Selector : ItemsControl
    {
        private int _selectedIndex = -1;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (value == _selectedIndex)
                {
                    return;
                }
                _selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(SelectedItem));
            }
        }

        public object SelectedItem
        {
            get => _selectedIndex >= 0 && _selectedIndex < ShownItems.Count ? ShownItems[_selectedIndex] : null;
            set => SelectedIndex = ShownItems.IndexOf(value);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    using Windows.UI.Xaml.Controls.Primitives;

    public sealed class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        public object ClickedItem { get; internal set; }
    }

    public sealed class SelectionChangedEventArgs : RoutedEventArgs
    {
        internal SelectionChangedEventArgs(object added)
        {
            // Only the newly selected item is given, or an empty list when the selection is
            // cleared. The Windows arguments also carry RemovedItems, which this stub lacks.
            AddedItems = added == null ? new List<object>() : new List<object> { added };
        }

        public IList<object> AddedItems { get; }
    }

    public class Control : FrameworkElement
    {
        /// <summary>
        /// This moves no focus and always reports true; in Windows the result tells whether focus
        /// was actually set.
        /// </summary>
        public bool Focus(FocusState value) => true;
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get => _content;
            set
            {
                (_content as UIElement)?.SetLoaded(false);
                _content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren => _content is UIElement element ? new[] { element } : Enumerable.Empty<UIElement>();

        internal override string Show() => _content == null || _content is UIElement ? null : _content.ToString();
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get => _content;
            set
            {
                _content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren => _content == null ? Enumerable.Empty<UIElement>() : new[] { _content };
    }

    public class Page : UserControl
    {
        public Frame Frame { get; internal set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }

    public sealed class Frame : ContentControl
    {
        /// <summary>
        /// Each call builds a new page and prints its type name, keeps no back stack, raises no
        /// Navigating or Navigated events and always returns true, unlike the Windows Frame.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter)
        {
            var page = (Page)Activator.CreateInstance(sourcePageType);
            page.Frame = this;
            Content = page;
            Console.WriteLine("[page] " + sourcePageType.Name);
            page.OnNavigatedTo(new NavigationEventArgs(parameter));
            return true;
        }
    }

    public sealed class Button : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs());

        internal override string Show() => base.Show() is string content ? "(" + content + ")" : null;
    }

    public sealed class ScrollViewer : ContentControl
    {
    }

    public sealed class ComboBoxItem : ContentControl
    {
    }

    public sealed class ListBoxItem : ContentControl
    {
    }

    public enum ContentDialogResult
    {
        Primary = 1
    }

    public sealed class ContentDialog : ContentControl
    {
        public object Title { get; set; }

        public string PrimaryButtonText { get; set; }

        /// <summary>Headless, the dialog is printed and its first button is taken at once.</summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            Console.WriteLine("[dialog] " + Title + ": " + Content);
            return Task.FromResult(ContentDialogResult.Primary);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            // Only insertions reach the owner. An element removed from Children keeps its Parent
            // and stays loaded, whereas Windows unloads it.
            Children = new OwnedList<UIElement>(Adopt);
        }

        public IList<UIElement> Children { get; }

        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> VisualChildren => Children;
    }

    public sealed class Grid : Panel
    {
    }

    public sealed class StackPanel : Panel
    {
    }

    public sealed class Border : FrameworkElement
    {
        private UIElement _child;

        public Brush Background { get; set; }

        public UIElement Child
        {
            get => _child;
            set
            {
                _child = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren => _child == null ? Enumerable.Empty<UIElement>() : new[] { _child };
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        public IList<Inline> Inlines { get; } = new List<Inline>();

        internal override string Show()
        {
            string text = string.IsNullOrEmpty(Text) ? string.Concat(Inlines.OfType<Run>().Select(r => r.Text)) : Text;
            return text == "" ? null : text;
        }
    }

    public sealed class FontIcon : FrameworkElement
    {
        public string Glyph { get; set; }
    }

    public sealed class TextBox : Control
    {
        private string _text = "";

        public string PlaceholderText { get; set; }

        /// <summary>As on Windows, TextChanged is raised asynchronously, after the text has changed.</summary>
        public string Text
        {
            get => _text;
            set
            {
                if (_text == value)
                {
                    return;
                }
                _text = value ?? "";
                SynchronizationContext.Current.Post(_ => TextChanged?.Invoke(this, new TextChangedEventArgs()), null);
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        internal override string Show() => "[" + _text + "]";
    }

    public sealed class PasswordBox : Control
    {
        public string Password { get; set; } = "";

        public string PlaceholderText { get; set; }

        internal override string Show() => Password == "" ? "[]" : "[***]";
    }

    public sealed class Image : FrameworkElement
    {
        /// <summary>
        /// The source only records its URI. Nothing is downloaded, and there are no ImageOpened or
        /// ImageFailed events as in Windows.
        /// </summary>
        public ImageSource Source { get; set; }

        internal override string Show() => (Source as BitmapImage)?.UriSource?.ToString();
    }

    public sealed class ProgressRing : Control
    {
        public bool IsActive { get; set; }

        internal override string Show() => IsActive ? "(loading)" : null;
    }

    public sealed class ProgressBar : RangeBase
    {
        internal override string Show() => Value.ToString("0");
    }

    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new OwnedList<object>(Adopt);
        }

        public IList<object> Items { get; }

        /// <summary>
        /// Here ItemsSource stays separate from Items. In Windows, once ItemsSource is set, Items
        /// reflects the source's items.
        /// </summary>
        public object ItemsSource { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        internal IList<object> ShownItems => ItemsSource is IEnumerable source ? source.Cast<object>().ToList() : Items;

        internal override IEnumerable<UIElement> VisualChildren => Items.OfType<UIElement>();

        /// <summary>Each item as its realized template's texts, or the item's own texts.</summary>
        internal string ItemText(object item, string separator)
        {
            if (item is UIElement element)
            {
                return Host.Texts(element, separator);
            }
            if (ItemTemplate == null)
            {
                return item?.ToString();
            }
            var root = ItemTemplate.Build(item);
            root.Parent = this;
            return Host.Texts(root, separator);
        }
    }

    public sealed class ComboBox : Selector
    {
        public object Header { get; set; }

        internal override string Show() => SelectedItem is ContentControl item ? item.Content?.ToString() : SelectedItem?.ToString();
    }

    public sealed class ListBox : Selector
    {
        internal override string Show() => string.Join(", ", ShownItems.Select(i => ItemText(i, " ")));
    }

    public class ListViewBase : Selector
    {
        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>
        /// This is raised regardless of any setting. In Windows, ItemClick fires only when
        /// IsItemClickEnabled is true, a property this stub lacks.
        /// </summary>
        internal void RaiseItemClick(object item) => ItemClick?.Invoke(this, new ItemClickEventArgs { ClickedItem = item });

        internal override string Show()
        {
            var items = ShownItems;
            return items.Count == 0 ? null : string.Join("\n", items.Select(i => ItemText(i, " | ")));
        }
    }

    public sealed class GridView : ListViewBase
    {
    }

    public sealed class ListView : ListViewBase
    {
    }
}
