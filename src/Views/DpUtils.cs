/*
 * Converts dp values to pixels by dividing by a fixed constant and passing the result to NUI's
 * DpTypeConverter. The integer overloads round half away from zero, and the Size2D and Extents
 * overloads convert each component separately.
 */
using System;
using Tizen.NUI;

namespace Fitness.Views
{
    public static class DpUtils
    {
        private const float DpPixelDivider = 1.48125f;

        public static int DpToPixels(int dp)
        {
            // Because the divider is a float, the division stays fractional, and the rounding
            // turns a converted 2.5 into 3 rather than 2.
            return (int)Math.Round(DpTypeConverter.Instance.ConvertToPixel(dp / DpPixelDivider), MidpointRounding.AwayFromZero);
        }

        public static ushort DpToPixels(ushort dp)
        {
            return (ushort)Math.Round(DpTypeConverter.Instance.ConvertToPixel(dp / DpPixelDivider), MidpointRounding.AwayFromZero);
        }

        public static float DpToPixels(float dp)
        {
            // No rounding is applied, so fractional pixels are kept.
            return DpTypeConverter.Instance.ConvertToPixel(dp / DpPixelDivider);
        }

        public static Size2D DpToPixels(Size2D size)
        {
            return new Size2D(DpToPixels(size.Width), DpToPixels(size.Height));
        }

        public static Extents DpToPixels(Extents extents)
        {
            // Each edge is rounded on its own, so equal sums of dp may not give equal pixel sums.
            return new Extents(DpToPixels(extents.Start), DpToPixels(extents.End),
                            DpToPixels(extents.Top), DpToPixels(extents.Bottom));
        }
    }
}
