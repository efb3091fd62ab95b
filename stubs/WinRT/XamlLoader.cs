// Stand-in of the UWP XAML parser behind Application.LoadComponent: builds the element tree of a
// .xaml file at run time, sets the attributes the stand-in types have, binds and hooks events.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;

namespace Windows.UI.Xaml
{
    internal static class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        internal static void Load(object component, Uri resourceLocator)
        {
            string path = Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/'));
            Fill(component, XDocument.Load(path).Root, component);
        }

        internal static object Build(XElement xaml, object component)
        {
            if (xaml.Name.LocalName == "DataTemplate")
            {
                return new DataTemplate { Xaml = xaml.Elements().First() };
            }
            object element = Activator.CreateInstance(TypeOf(xaml.Name));
            Fill(element, xaml, component);
            return element;
        }

        private static Type TypeOf(XName name)
        {
            string ns = name.NamespaceName;
            Type type = ns.StartsWith("using:")
                ? Application.Current.GetType().Assembly.GetType(ns.Substring("using:".Length) + "." + name.LocalName)
                : ns == PresentationNamespace
                    ? typeof(UIElement).Assembly.GetTypes().FirstOrDefault(t => t.IsPublic && t.Name == name.LocalName && t.Namespace.StartsWith("Windows.UI.Xaml"))
                    : null;
            return type ?? throw new InvalidOperationException("XAML: unknown element " + name);
        }

        private static void Fill(object element, XElement xaml, object component)
        {
            Type type = element.GetType();
            foreach (var attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (attribute.Name.NamespaceName == XamlNamespace && name == "Name")
                {
                    type.GetProperty("Name")?.SetValue(element, value);
                    component?.GetType().GetField(value, BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(component, element);
                    continue;
                }
                // Attached properties such as Grid.Row and attributes in other namespaces are
                // skipped in this stub, whereas UWP applies them.
                if (attribute.Name.NamespaceName != "" || name.Contains('.'))
                {
                    continue;
                }
                var eventInfo = type.GetEvent(name);
                if (eventInfo != null)
                {
                    if (component != null)
                    {
                        var method = component.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            ?? throw new InvalidOperationException("XAML: no handler " + value);
                        eventInfo.AddEventHandler(element, Delegate.CreateDelegate(eventInfo.EventHandlerType, component, method));
                    }
                    continue;
                }
                var property = type.GetProperty(name);
                if (property == null || !property.CanWrite)
                {
                    continue;
                }
                // Only the path of a Binding is kept and its other settings are dropped. Any other
                // markup extension, such as StaticResource, is ignored in this stub, whereas UWP
                // resolves it.
                if (value.StartsWith("{Binding"))
                {
                    string path = value.Substring("{Binding".Length).TrimEnd('}').Split(',')[0].Replace("Path=", "").Trim();
                    ((FrameworkElement)element).AddBinding(property, path);
                }
                else if (!value.StartsWith("{"))
                {
                    TrySet(element, property, value);
                }
            }
            foreach (var child in xaml.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddChild(element, Build(child, component));
                    continue;
                }
                var property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                if (property?.GetValue(element) is ResourceDictionary resources)
                {
                    foreach (var resource in child.Elements())
                    {
                        string key = (string)resource.Attribute(XName.Get("Key", XamlNamespace)) ?? (string)resource.Attribute(XName.Get("Name", XamlNamespace));
                        resources[key] = Build(resource, component);
                    }
                }
                else if (property != null)
                {
                    property.SetValue(element, Build(child.Elements().First(), component));
                }
            }
        }

        private static void AddChild(object parent, object child)
        {
            switch (parent)
            {
                case Panel panel:
                    panel.Children.Add((UIElement)child);
                    break;
                case ItemsControl itemsControl:
                    itemsControl.Items.Add(child);
                    break;
                case TextBlock textBlock:
                    textBlock.Inlines.Add((Inline)child);
                    break;
                case Border border:
                    border.Child = (UIElement)child;
                    break;
                case ContentControl contentControl:
                    contentControl.Content = child;
                    break;
                case UserControl userControl:
                    userControl.Content = (UIElement)child;
                    break;
                case Storyboard storyboard:
                    storyboard.Children.Add((Timeline)child);
                    break;
                default:
                    throw new InvalidOperationException("XAML: " + parent.GetType().Name + " takes no children");
            }
        }

        /// <summary>Sets a property from XAML text or a bound value; a value the property can't take is left out.</summary>
        internal static void TrySet(object element, PropertyInfo property, object value)
        {
            Type type = property.PropertyType;
            // Text that can't be converted is silently left unset in this stub, whereas the UWP
            // parser throws a XamlParseException.
            try
            {
                if (value != null && !type.IsInstanceOfType(value))
                {
                    string text = value.ToString();
                    value = type == typeof(ImageSource) ? (Uri.TryCreate(text, UriKind.Absolute, out var uri) ? new BitmapImage(uri) : null)
                        : type.IsEnum ? Enum.Parse(type, text, true)
                        : type == typeof(double) && text == "Auto" ? double.NaN
                        : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                property.SetValue(element, value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException)
            {
            }
        }
    }
}
