// Stands in for Tizen.NUI's value types (Position, Size, Size2D, Extents, Key, DisposeTypes) and its
// DpTypeConverter/SpTypeConverter, which turn dp and sp into pixels by the window's dpi.
using System;
using System.Globalization;

namespace Tizen.NUI
{
    public delegate TReturn EventHandlerWithReturnType<TSender, TEventArgs, TReturn>(TSender source, TEventArgs e);

    public enum DisposeTypes
    {
        Explicit,
        Implicit
    }

    public class Position
    {
        public Position(float x, float y) : this(x, y, 0)
        {
        }

        public Position(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static Position operator +(Position a, Position b) => new Position(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public override string ToString() => FormattableString.Invariant($"({X:0.#}, {Y:0.#})");
    }

    public class Size
    {
        public Size(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; set; }
        public float Height { get; set; }

        public override string ToString() => FormattableString.Invariant($"{Width:0.#}x{Height:0.#}");
    }

    public class Size2D
    {
        public Size2D(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class Extents
    {
        public Extents(ushort start, ushort end, ushort top, ushort bottom)
        {
            Start = start;
            End = end;
            Top = top;
            Bottom = bottom;
        }

        public ushort Start { get; set; }
        public ushort End { get; set; }
        public ushort Top { get; set; }
        public ushort Bottom { get; set; }
    }

    public class Key
    {
        public enum StateType
        {
            Down,
            Up
        }

        public string KeyPressedName { get; set; }
        public StateType State { get; set; }
    }

    public abstract class GraphicsTypeConverter
    {
        /// <summary>
        /// The dpi at which one dp is one pixel.
        /// </summary>
        protected const float BaselineDpi = 160;

        public abstract float ConvertToPixel(float value);

        /// <summary>
        /// Reads a value with its unit, such as "24dp" or "16sp".
        /// </summary>
        public float ConvertScriptToPixel(string scriptValue)
        {
            return ConvertToPixel(float.Parse(scriptValue.Substring(0, scriptValue.Length - 2), CultureInfo.InvariantCulture));
        }

        protected static float Dpi => Window.Instance?.Dpi ?? BaselineDpi;
    }

    public class DpTypeConverter : GraphicsTypeConverter
    {
        public static DpTypeConverter Instance { get; } = new DpTypeConverter();

        public override float ConvertToPixel(float value) => value * Dpi / BaselineDpi;
    }

    public class SpTypeConverter : GraphicsTypeConverter
    {
        public static SpTypeConverter Instance { get; } = new SpTypeConverter();

        // The stand-in's system font scale is 1, so one sp is one dp.
        public override float ConvertToPixel(float value) => value * Dpi / BaselineDpi;
    }
}
