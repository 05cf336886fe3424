// Stand-in for the Windows Phone 8 SDK's XAML parser: builds views and control templates from the
// XAML embedded in an assembly, with System.Xml.Linq. Elements are stand-in types, attributes set
// properties, x:Name and x:Key fill names and resources, event attributes hook the root's methods.
// Property elements other than Resources are not read.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// Reads views and templates.
    /// </summary>
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Builds the view at a "/Assembly;component/Path" address into component, the view's root.
        /// </summary>
        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            var parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            var root = (FrameworkElement)component;
            root.NameScope = new Dictionary<string, object>();
            Fill(component, Read(assembly, parts[1]).Root, component, root.NameScope);
        }

        /// <summary>
        /// Builds a new copy of the template of controlType's style in Themes/Generic.xaml.
        /// </summary>
        internal static UIElement LoadTemplate(Type controlType)
        {
            var style = Read(controlType.Assembly, "Themes/Generic.xaml").Root.Elements()
                .First(e => e.Name.LocalName == "Style" && ((string)e.Attribute("TargetType")).Split(':').Last() == controlType.Name);
            var template = style.Descendants().First(e => e.Name.LocalName == "ControlTemplate").Elements().First();
            var names = new Dictionary<string, object>();
            var root = (FrameworkElement)Create(template, null, names);
            root.NameScope = names;
            return root;
        }

        private static XDocument Read(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                return XDocument.Load(stream);
            }
        }

        private static object Create(XElement element, object root, Dictionary<string, object> names)
        {
            var instance = Activator.CreateInstance(FindType(element.Name.LocalName));
            Fill(instance, element, root ?? instance, names);
            return instance;
        }

        private static Type FindType(string name)
        {
            // This stub only finds public types in UIElement's own assembly under a System.Windows
            // namespace; the Windows Phone parser also resolves elements from other assemblies
            // mapped by clr-namespace prefixes.
            return typeof(UIElement).Assembly.GetTypes().First(t => t.IsPublic && t.Name == name && t.Namespace.StartsWith("System.Windows"));
        }

        private static void Fill(object instance, XElement element, object root, Dictionary<string, object> names)
        {
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                SetAttribute(instance, attribute, root, names);
            }
            foreach (var child in element.Elements())
            {
                if (!child.Name.LocalName.EndsWith(".Resources"))
                {
                    AddContent(instance, (UIElement)Create(child, root, names));
                    continue;
                }
                foreach (var resource in child.Elements())
                {
                    var key = (string)resource.Attribute(X + "Key") ?? (string)resource.Attribute(X + "Name");
                    ((FrameworkElement)instance).Resources.Add(key, Create(resource, root, names));
                }
            }
        }

        private static void SetAttribute(object instance, XAttribute attribute, object root, Dictionary<string, object> names)
        {
            var name = attribute.Name.LocalName;
            if (attribute.Name.Namespace == X)
            {
                if (name == "Name")
                {
                    names[attribute.Value] = instance;
                    var element = instance as FrameworkElement;
                    if (element != null)
                    {
                        element.Name = attribute.Value;
                    }
                }
                return;
            }
            if (attribute.Name.Namespace != XNamespace.None)
            {
                return;
            }
            if (name.Contains("."))
            {
                var parts = name.Split('.');
                // An attached property value such as Grid.Row is always converted to int in this
                // stub, while the Windows Phone parser converts it to the property's own type.
                var property = (DependencyProperty)FindType(parts[0]).GetField(parts[1] + "Property").GetValue(null);
                ((DependencyObject)instance).SetValue(property, Convert(attribute.Value, typeof(int)));
                return;
            }
            var handlerEvent = instance.GetType().GetEvent(name);
            if (handlerEvent != null)
            {
                var method = root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handlerEvent.AddEventHandler(instance, Delegate.CreateDelegate(handlerEvent.EventHandlerType, root, method));
                return;
            }
            var target = instance.GetType().GetProperty(name);
            target.SetValue(instance, Convert(attribute.Value, target.PropertyType));
        }

        private static void AddContent(object instance, UIElement child)
        {
            if (instance is Panel)
            {
                ((Panel)instance).Children.Add(child);
            }
            else if (instance is Border)
            {
                ((Border)instance).Child = child;
            }
            else
            {
                ((UserControl)instance).Content = child;
            }
        }

        private static object Convert(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(Thickness))
            {
                var sides = text.Split(',').Select(side => double.Parse(side, CultureInfo.InvariantCulture)).ToArray();
                return sides.Length == 1 ? new Thickness(sides[0]) : new Thickness(sides[0], sides[1], sides[2], sides[3]);
            }
            if (type == typeof(Brush))
            {
                return new SolidColorBrush(ParseColor(text));
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static Color ParseColor(string text)
        {
            if (!text.StartsWith("#"))
            {
                return (Color)typeof(Colors).GetProperty(text).GetValue(null);
            }
            var argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
            if (text.Length == 7)
            {
                argb |= 0xFF000000;
            }
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
