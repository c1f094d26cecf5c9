/*
 * Converts between pixels and dp by the display density. FromDpPixels divides by it and ToDpPixels
 * multiplies, so at density 2 a value of 100 becomes 50 and 200 respectively.
 */
using Android.Content;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class ContextEx
    {
        public static float FromDpPixels(this Context context, float pixels)
        {
            return (pixels / context.Resources.DisplayMetrics.Density);
        }

        public static float ToDpPixels(this Context context, float pixels)
        {
            return context.Resources.DisplayMetrics.Density * pixels;
        }
    }
}
