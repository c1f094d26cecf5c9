/*
 * Picks one pixel size from a list to match a requested logical size scaled by the service's pixel
 * scale. The aspect-aware overload keeps sizes within ten percent of the wanted ratio and passes
 * them to the plain overload, which prefers the size that covers the target with the least
 * overshoot.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Bradano.RenreRix.Services.Display
{
    public static class GraphicsServiceEx
    {
        public static Size FindBestMatch(this IGraphicsService graphicsService, IEnumerable<Size> availableSizes, SizeF desiredLogicalSize, double desiredAspect)
        {
            var aspectPreferredSizes = availableSizes.Where(size => IsWithinTenPercent(size.Width / (double) size.Height, desiredAspect)).ToList();
            if (aspectPreferredSizes.Any())
            {
                return FindBestMatch(graphicsService, aspectPreferredSizes, desiredLogicalSize);
            }

            // When no size has a close aspect, only height counts: the smallest height at or above
            // the target is chosen, otherwise the tallest. An empty list makes Max throw.
            var desiredHeight = desiredLogicalSize.Height * graphicsService.PixelScale;
            var closestHeightFallback =
                availableSizes.Where(size => size.Height >= desiredHeight).Any()
                    ? availableSizes.Where(size => size.Height >= desiredHeight).Min(size => size.Height)
                    : availableSizes.Max(size => size.Height);
            return availableSizes.First(size => size.Height == closestHeightFallback);
        }

        public static Size FindBestMatch(this IGraphicsService graphicsService, IEnumerable<Size> availableSizes, SizeF desiredLogicalSize)
        {
            var pixelScale = graphicsService.PixelScale;
            // The int casts truncate fractional pixels.
            var targetWidth = (int) (desiredLogicalSize.Width * pixelScale);
            var targetHeight = (int) (desiredLogicalSize.Height * pixelScale);
            var upSamplingScoresBetter = availableSizes.Where(size => size.Height >= targetHeight && size.Width >= targetWidth).ToList();
            if (!upSamplingScoresBetter.Any())
            {
                return availableSizes.OrderByDescending(size => size.Height).First();
            }

            // Overshoot is the sum of the width and height beyond the target. For a 200x100
            // target, 240x135 scores 75 and beats 320x180 at 200. The first size in the full list
            // with that score is returned.
            var smallestPositiveDiff = upSamplingScoresBetter.Min(size => (size.Height - targetHeight) + (size.Width - targetWidth));
            return availableSizes.FirstOrDefault(size => (size.Height - targetHeight) + (size.Width - targetWidth) == smallestPositiveDiff);
        }

        /// <summary>
        /// Compares the ratio of ratios to 1: for a wanted 1.5, an actual 1.4 gives about 0.067 and
        /// passes, while 1.3 gives about 0.133 and fails.
        /// </summary>
        private static bool IsWithinTenPercent(double actualRatio, double desiredRatio)
        {
            return System.Math.Abs(1 - (actualRatio / desiredRatio)) < 0.1;
        }
    }
}
