// Stands in for Tizen.NUI.Binding: bindable properties, one-way {Binding} to a BindingContext that
// implements INotifyPropertyChanged (views inherit their parent's), and the name scope of a XAML page.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Tizen.NUI.Binding
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

    public sealed class BindableProperty
    {
        private BindableProperty(Type returnType, object defaultValue, BindingPropertyChangedDelegate propertyChanged)
        {
            ReturnType = returnType;
            DefaultValue = defaultValue;
            PropertyChanged = propertyChanged;
        }

        public Type ReturnType { get; }
        internal object DefaultValue { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }

        /// <summary>
        /// propertyName and declaringType are not kept here, whereas Tizen.NUI records the name on
        /// the property as PropertyName.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return new BindableProperty(returnType, defaultValue, propertyChanged);
        }
    }

    public class BindableObject
    {
        private readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        private readonly Dictionary<BindableProperty, string> bindings = new Dictionary<BindableProperty, string>();
        private object bindingContext;
        private INotifyPropertyChanged source;

        public object BindingContext
        {
            get => bindingContext ?? InheritedBindingContext;
            set
            {
                bindingContext = value;
                ApplyBindings();
            }
        }

        internal virtual object InheritedBindingContext => null;

        public object GetValue(BindableProperty property)
        {
            return values.TryGetValue(property, out var value) ? value : property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value)
        {
            var oldValue = GetValue(property);
            values[property] = value;
            if (!Equals(oldValue, value))
            {
                property.PropertyChanged?.Invoke(this, oldValue, value);
            }
        }

        /// <summary>
        /// Makes the property follow the binding context's property of the given name.
        /// </summary>
        public void SetBinding(BindableProperty targetProperty, string path)
        {
            bindings[targetProperty] = path;
            ApplyBindings();
        }

        internal virtual void ApplyBindings()
        {
            if (source != null)
            {
                source.PropertyChanged -= OnSourcePropertyChanged;
            }

            source = bindings.Count > 0 ? BindingContext as INotifyPropertyChanged : null;
            if (source != null)
            {
                source.PropertyChanged += OnSourcePropertyChanged;
            }

            foreach (var binding in bindings)
            {
                Pull(binding.Key, binding.Value);
            }
        }

        private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var binding in bindings)
            {
                if (binding.Value == e.PropertyName)
                {
                    Pull(binding.Key, binding.Value);
                }
            }
        }

        private void Pull(BindableProperty property, string path)
        {
            var context = BindingContext;
            var member = context?.GetType().GetProperty(path);
            if (member != null)
            {
                var value = member.GetValue(context);
                SetValue(property, property.ReturnType == typeof(string) ? value?.ToString() : value);
            }
        }
    }

    public static class NameScopeExtensions
    {
        internal static readonly ConditionalWeakTable<BindableObject, Dictionary<string, object>> Scopes =
            new ConditionalWeakTable<BindableObject, Dictionary<string, object>>();

        /// <summary>
        /// Finds an element of the page's XAML by its x:Name.
        /// </summary>
        public static T FindByName<T>(this BindableObject element, string name)
        {
            return Scopes.TryGetValue(element, out var names) && names.TryGetValue(name, out var found) ? (T)found : default;
        }
    }
}
