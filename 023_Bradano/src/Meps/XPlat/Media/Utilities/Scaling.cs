/*
 * Computes the size that fits an image inside a width×height box while keeping its aspect ratio
 * and never growing past its original size.
 */
using System;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    internal static class Scaling
    {
        private const int SquareAspectRatio = 1;

        internal static (int width, int height) DetermineScaledSize(
            int originalWidth,
            int originalHeight,
            int width,
            int height)
        {
            var originalAspect = (double)originalWidth / originalHeight;
            // This branch takes only an exact 1:1 ratio. A square source takes the smaller bound
            // below its side: 1000×1000 into 800×600 gives 600×600, while 500×500 into 800×600
            // keeps 500×500.
            if (originalAspect == SquareAspectRatio) // Orig is 1:1
            {
                return width < originalWidth && width <= height
                    ? (width, width)
                    : height < originalHeight
                        ? (height, height)
                        : (originalWidth, originalHeight);
            }

            (int width, int height) ToGeometry(double scaledHeight) => ((int)(scaledHeight * originalAspect), (int)scaledHeight);

            (int width, int height) byWidthGeometry()
            {
                var scaledWidth = Math.Min(width, originalWidth);
                var scaledHeight = scaledWidth / originalAspect;
                return (scaledWidth, (int)scaledHeight);
            }

            (int width, int height) byHeightGeometry()
            {
                var scaledHeight = Math.Min(height, originalHeight);
                return ToGeometry(scaledHeight);
            }

            // Landscape tries the width first and falls back to the height: 4000×1000 into
            // 1000×200 gives 1000×250 by width, which is too tall, so it becomes 800×200 by
            // height.
            if (originalWidth > originalHeight) // Landscape
            {
                var byWidth = byWidthGeometry();
                if (byWidth.width > width || byWidth.height > height)
                {
                    // byWidth exceeds the maximum bounds
                    return byHeightGeometry();
                }
                
                return byWidth;
            }
            else // Portrait
            {
                // Portrait tries the height first: 3000×4000 into 1000×1000 gives 750×1000.
                var byHeight = byHeightGeometry();
                if (byHeight.width > width || byHeight.height > height)
                {
                    // byHeight exceeds the maximum bounds
                    return byWidthGeometry();
                }
                
                return byHeight;
            }
        }
    }
}
