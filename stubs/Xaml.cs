// Stand-in for the UWP platform's Windows.UI.Xaml: Application, Window, Frame and the controls that NorlaRo uses, built at run
// time from the .xaml files. Nothing is drawn: the controls hold their values, and OnClick, OnItemClick and Text are the input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Windows.ApplicationModel.Activation;

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
        /// <summary>
        /// Always empty here, whereas UWP fills it with the arguments of the launch that activated
        /// the app.
        /// </summary>
        public string Arguments { get; } = "";
    }
}

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams { }

    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        // Creates the app, launches it and keeps the process running until it is stopped.
        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            Current.OnLaunched(new LaunchActivatedEventArgs());
            Thread.Sleep(Timeout.Infinite);
        }

        // Builds the element tree of a .xaml file beside the program into the component that x:Class names.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/'));
            Build(component, XDocument.Load(path).Root, component);
        }

        private static void Build(object target, XElement element, object component)
        {
            // Attribute values in braces, such as bindings, are skipped here, while UWP evaluates
            // them as markup extensions.
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.Value.StartsWith("{")))
            {
                var handler = target.GetType().GetEvent(attribute.Name.LocalName);
                var property = target.GetType().GetProperty(attribute.Name.LocalName);
                if (handler != null)
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, component, attribute.Value));
                else if (property != null && property.CanWrite)
                    property.SetValue(target, property.PropertyType.IsEnum
                        ? Enum.Parse(property.PropertyType, attribute.Value)
                        : Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            // Property elements, whose names contain a dot, are skipped, so their content is never
            // set, unlike UWP, which applies it to the parent.
            foreach (XElement child in element.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                var control = (FrameworkElement)Activator.CreateInstance(Type.GetType("Windows.UI.Xaml.Controls." + child.Name.LocalName));
                Build(control, child, component);
                ((FrameworkElement)target).Children.Add(control);
            }
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        public UIElement Content { get; set; }

        /// <summary>
        /// Does nothing in this stub; in UWP it brings the window to the foreground and dismisses
        /// the splash screen.
        /// </summary>
        public void Activate() { }
    }

    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }

        public List<FrameworkElement> Children { get; } = new List<FrameworkElement>();

        public object FindName(string name)
        {
            return Name == name ? this : Children.Select(c => c.FindName(name)).FirstOrDefault(e => e != null);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Page : FrameworkElement { }

    public class Frame : FrameworkElement
    {
        public object Content { get; set; }

        /// <summary>
        /// The parameter is dropped, and no back stack or navigation events are kept, whereas UWP
        /// passes the parameter on to the new page.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter)
        {
            Content = Activator.CreateInstance(sourcePageType);
            return true;
        }
    }

    public class Grid : FrameworkElement { }

    public class StackPanel : FrameworkElement { }

    public class ScrollViewer : FrameworkElement { }

    public class Pivot : FrameworkElement
    {
        public object Title { get; set; }
    }

    public class PivotItem : FrameworkElement
    {
        public object Header { get; set; }
    }

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        public object ClickedItem { get; internal set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ListViewBase : FrameworkElement
    {
        public object ItemsSource { get; set; }

        public event ItemClickEventHandler ItemClick;

        public void OnItemClick(object item) => ItemClick?.Invoke(this, new ItemClickEventArgs { ClickedItem = item });
    }

    public class ListView : ListViewBase { }

    public class GridView : ListViewBase { }

    public sealed class TextChangedEventArgs : RoutedEventArgs { }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : FrameworkElement
    {
        private string text = "";

        public string PlaceholderText { get; set; }

        public string Text
        {
            get => text;
            set
            {
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public event TextChangedEventHandler TextChanged;
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }

        public event RoutedEventHandler Click;

        public void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class Image : FrameworkElement
    {
        public Media.ImageSource Source { get; set; }
    }

    public class ProgressBar : FrameworkElement
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Value { get; set; }
    }
}

namespace Windows.UI.Xaml.Media
{
    public class ImageSource { }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; }
    }
}
