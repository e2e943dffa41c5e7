using System;
using Tizen.NUI;

namespace Fitness.Views
{
    public static class SpUtils
    {
        /// <summary>
        /// The same divider as DpUtils applies before its converter.
        /// </summary>
        private const float SpPixelDivider = 1.48125f;

        public static ushort SpToPixels(ushort sp)
        {
            return (ushort)Math.Round(SpTypeConverter.Instance.ConvertToPixel(sp / SpPixelDivider), MidpointRounding.AwayFromZero);
        }
    }
}
