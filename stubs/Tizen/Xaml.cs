// Stands in for Tizen.NUI.Xaml: the loader that builds a page from its embedded XAML (elements,
// x:Name, attributes with dp/sp units, {Binding} and markup extensions), IMarkupExtension and the
// XamlCompilation attribute. The XAML is read from the resource named "<page's full name>.xaml".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Tizen.NUI.BaseComponents;
using Tizen.NUI.Binding;

namespace Tizen.NUI.Xaml
{
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    [Flags]
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The options are dropped in this stub, while Tizen.NUI's attribute keeps them in its
        /// XamlCompilationOptions property.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
        }
    }

    public static class Extensions
    {
        private const string NuiNamespace = "http://tizen.org/Tizen.NUI/2018/XAML";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : View
        {
            string resource = callingType.FullName + ".xaml";
            using (var stream = callingType.Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException($"No embedded resource {resource}."))
            {
                var names = NameScopeExtensions.Scopes.GetOrCreateValue(view);
                Fill(view, XDocument.Load(stream).Root, names);
            }

            return view;
        }

        private static void Fill(object target, XElement element, Dictionary<string, object> names)
        {
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name.Namespace == XamlNamespace)
                {
                    if (attribute.Name.LocalName == "Name")
                    {
                        names[attribute.Value] = target;
                    }
                }
                else
                {
                    SetMember(target, attribute.Name.LocalName, attribute.Value, element);
                }
            }

            foreach (var child in element.Elements())
            {
                // Every child element is built as a View and added to its parent here, so
                // property-element syntax (a dotted element name) is not handled the way
                // Tizen.NUI's loader handles it.
                var view = (View)Activator.CreateInstance(FindType(child.Name.NamespaceName, child.Name.LocalName));
                Fill(view, child, names);
                ((View)target).Add(view);
            }
        }

        private static void SetMember(object target, string name, string text, XElement element)
        {
            var type = target.GetType();
            var bindable = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
            var property = type.GetProperty(name);
            object value = text;
            if (text.StartsWith("{"))
            {
                string[] parts = text.Trim('{', '}').Split(new[] { ' ' }, 2);
                var arguments = (parts.Length > 1 ? parts[1] : "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0);
                // Only a lone path is read from a {Binding} in this stub, since Single throws on
                // two or more arguments, so Mode or a converter cannot be given, while Tizen.NUI's
                // Binding extension accepts such settings.
                if (parts[0] == "Binding")
                {
                    ((BindableObject)target).SetBinding(bindable, arguments.Single().Replace("Path=", ""));
                    return;
                }

                string[] prefixed = parts[0].Split(':');
                string ns = prefixed.Length > 1 ? element.GetNamespaceOfPrefix(prefixed[0]).NamespaceName : NuiNamespace;
                var extension = (IMarkupExtension)Activator.CreateInstance(FindType(ns, prefixed.Last() + "Extension"));
                foreach (var argument in arguments.Select(a => a.Split('=')))
                {
                    SetMember(extension, argument[0].Trim(), argument[1].Trim(), element);
                }

                // ProvideValue gets null for its service provider here, whereas Tizen.NUI's loader
                // passes a provider that extensions can query.
                value = extension.ProvideValue(null);
            }

            if (property?.CanWrite == true)
            {
                property.SetValue(target, value is string s ? Convert(s, property.PropertyType) : value);
            }
            else if (bindable != null)
            {
                ((BindableObject)target).SetValue(bindable, value is string s ? Convert(s, bindable.ReturnType) : value);
            }
            else
            {
                throw new InvalidOperationException($"{type.Name} has no property {name}.");
            }
        }

        /// <summary>
        /// Numbers may carry a "dp" or "sp" unit; a type with a constructor takes comma-separated arguments.
        /// </summary>
        private static object Convert(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }

            if (type.IsEnum || type == typeof(bool))
            {
                return type.IsEnum ? Enum.Parse(type, text) : bool.Parse(text);
            }

            if (type.IsPrimitive)
            {
                float number = text.EndsWith("dp") ? DpTypeConverter.Instance.ConvertScriptToPixel(text)
                    : text.EndsWith("sp") ? SpTypeConverter.Instance.ConvertScriptToPixel(text)
                    : float.Parse(text, CultureInfo.InvariantCulture);
                return System.Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }

            string[] parts = text.Split(',');
            var constructor = type.GetConstructors().First(c => c.GetParameters().Length == parts.Length);
            return constructor.Invoke(constructor.GetParameters().Select((p, i) => Convert(parts[i], p.ParameterType)).ToArray());
        }

        private static Type FindType(string ns, string name)
        {
            string[] candidates = ns == NuiNamespace
                ? new[] { "Tizen.NUI.BaseComponents." + name, "Tizen.NUI." + name }
                : new[] { ns.Replace("clr-namespace:", "").Split(';')[0] + "." + name };
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => candidates.Select(assembly.GetType))
                .FirstOrDefault(type => type != null)
                ?? throw new InvalidOperationException($"No type {name} in {ns}.");
        }
    }
}
