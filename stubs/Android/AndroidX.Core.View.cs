// Stand-in for AndroidX.Core.View (Xamarin.AndroidX.Core): ViewCompat over the stand-in's views.
using Android.Graphics;
using Android.Views;

namespace AndroidX.Core.View
{
    public static class ViewCompat
    {
        public static bool IsAttachedToWindow(Android.Views.View view) => view.IsAttachedToWindow;

        public static void SetClipBounds(Android.Views.View view, Rect clipBounds) => view.ClipBounds = clipBounds;
    }
}
