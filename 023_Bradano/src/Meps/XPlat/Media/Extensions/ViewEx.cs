/*
 * Returns a view's left or top edge in root-view coordinates, taken from its globally visible
 * rectangle. When no part of the view is visible it returns 0, which reads the same as a view
 * sitting at the edge.
 */
using Android.Graphics;
using Any = Android.Views;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class ViewEx
    {
        public static int GetGlobalXPosition(this Any.View view)
        {
            var rect = new Rect();
            return view.GetGlobalVisibleRect(rect)
                ? rect.Left
                : 0;
        }

        public static int GetGlobalYPosition(this Any.View view)
        {
            var rect = new Rect();
            return view.GetGlobalVisibleRect(rect)
                ? rect.Top
                : 0;
        }
    }
}
