// Stand-in for AndroidX.Core.Graphics (Xamarin.AndroidX.Core): blend-mode colour filters.
using Android.Graphics;

namespace AndroidX.Core.Graphics
{
    public enum BlendModeCompat
    {
        SrcIn
    }

    public static class BlendModeColorFilterCompat
    {
        /// <summary>
        /// Ignores the blend mode, which AndroidX applies to the filter it returns.
        /// </summary>
        public static ColorFilter CreateBlendModeColorFilterCompat(int color, BlendModeCompat blendModeCompat) => new ColorFilter(color);
    }
}
