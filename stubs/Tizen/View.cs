// Stands in for Tizen.NUI.BaseComponents.View and TextLabel: a tree of views placed by position, size,
// scale and pivot, shown or hidden, told when they join or leave a window and when layout finds their
// position or size changed (Relayout).
using System;
using System.Collections.Generic;
using Tizen.NUI.Binding;

namespace Tizen.NUI.BaseComponents
{
    public class View : BindableObject, IDisposable
    {
        private readonly List<View> children = new List<View>();
        private View parent;
        private Position position = new Position(0, 0);
        private Size size = new Size(0, 0);
        private (float, float, float, float)? laidOut;

        public event EventHandler Relayout;
        public event EventHandler AddedToWindow;
        public event EventHandler RemovedFromWindow;

        public string Name { get; set; }

        public Position Position
        {
            get => new Position(position.X, position.Y, position.Z);
            set => position = new Position(value.X, value.Y, value.Z);
        }

        public Size Size
        {
            get => new Size(size.Width, size.Height);
            set => size = new Size(value.Width, value.Height);
        }

        public Position PivotPoint { get; set; } = new Position(0.5f, 0.5f);
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
        public Extents Margin { get; set; }
        public bool Visibility { get; private set; } = true;

        internal override object InheritedBindingContext => parent?.BindingContext;

        private Window Window { get; set; }

        public void Show() => Visibility = true;

        public void Hide() => Visibility = false;

        public View GetParent() => parent;

        /// <summary>
        /// A child that already has a parent is not taken from it here, and adding the same child
        /// twice lists it twice, whereas NUI's View.Add first removes the child from its old parent
        /// and does nothing for a child already under this view.
        /// </summary>
        public void Add(View child)
        {
            children.Add(child);
            child.parent = this;
            child.ApplyBindings();
            if (Window != null)
            {
                child.Attach(Window);
            }
        }

        public View FindChildByName(string name)
        {
            foreach (var child in children)
            {
                var found = child.Name == name ? child : child.FindChildByName(name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public void Dispose() => Dispose(DisposeTypes.Explicit);

        protected virtual void Dispose(DisposeTypes type)
        {
            children.ForEach(child => child.Dispose());
        }

        internal override void ApplyBindings()
        {
            base.ApplyBindings();
            children.ForEach(child => child.ApplyBindings());
        }

        internal void Attach(Window window)
        {
            Window = window;
            AddedToWindow?.Invoke(this, EventArgs.Empty);
            children.ForEach(child => child.Attach(window));
        }

        internal void Detach()
        {
            Window = null;
            RemovedFromWindow?.Invoke(this, EventArgs.Empty);
            children.ForEach(child => child.Detach());
        }

        internal void Layout()
        {
            var now = (position.X, position.Y, size.Width, size.Height);
            if (now != laidOut)
            {
                laidOut = now;
                Relayout?.Invoke(this, EventArgs.Empty);
            }

            Array.ForEach(children.ToArray(), child => child.Layout());
        }
    }

    public class TextLabel : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextLabel));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}
