/*
 * Shrinks a size to fit inside bounds while keeping its aspect ratio, and never enlarges it.
 */
using System;
using System.Drawing;

namespace Calrotor.MobileBridge.WebService
{
    public static class SizeExtensions
    {
        public static Size ScaleToFit(this Size original, Size bounds)
        {
            if (bounds == Size.Empty)
            {
                return original;
            }
            // For example, 800x600 into 400x400 gives factors 0.5 and about 0.667. The smaller
            // one, 0.5, fits both sides and yields 400x300.
            double wFactor = (double)bounds.Width / original.Width;
            double hFactor = (double)bounds.Height / original.Height;
            double scale = Math.Min(wFactor, hFactor);

            if (scale > 1)
            {
                return original; // never need to scale the image up
            }

            double newWidth = original.Width * scale;
            double newHeight = original.Height * scale;
            // The casts truncate, so fractional pixels are dropped rather than rounded.
            return new Size((int)newWidth, (int)newHeight);
        }
    }
}
