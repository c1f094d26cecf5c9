using Android.Graphics;

namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// Path and bitmap helpers for rectangles with some corners rounded.
    /// </summary>
    public class Rounded
    {
        /// <summary>
        /// Gets a new bitmap from a source bitmap which has rounded corners.
        /// </summary>
        /// <param name="source">Source.</param>
        /// <param name="radius">Radius.</param>
        /// <param name="topLeft">If set to <c>true</c> top left.</param>
        /// <param name="topRight">If set to <c>true</c> top right.</param>
        /// <param name="bottomRight">If set to <c>true</c> bottom right.</param>
        /// <param name="bottomLeft">If set to <c>true</c> bottom left.</param>
        public static Bitmap RoundedBitmap (Bitmap source, float radius, bool topLeft, bool topRight, bool bottomRight, bool bottomLeft)
        {
            var paint = new Paint ();
            paint.AntiAlias = true;
            paint.SetShader (new BitmapShader (source, Shader.TileMode.Clamp, Shader.TileMode.Clamp));

            var roundedBitmap = Bitmap.CreateBitmap (source.Width, source.Height, Bitmap.Config.Argb8888);
            // The bitmap shader with clamping fills the path with the source pixels at their own
            // coordinates.
            new Canvas (roundedBitmap).DrawPath (RoundedRect (0, 0, source.Width, source.Height, radius, radius, topLeft, topRight, bottomRight, bottomLeft), paint);

            if (source != roundedBitmap) {
                // The source is recycled, so callers must not use the bitmap they passed in after
                // this call.
                source.Recycle ();
            }

            return roundedBitmap;
        }

        /// <summary>
        /// Draws a round rectangle path in which individual corners can be made rounded
        /// </summary>
        /// <param name="leftX">The Left position</param>
        /// <param name="topY">The Top position</param>
        /// <param name="rightX">The Right position</param>
        /// <param name="bottomY">The Bottom position</param>
        /// <param name="rx">The x radius for the rounded corners</param>
        /// <param name="ry">The y radius for the rounded corners</param>
        /// <param name="topLeft">If we should have a rounded Top Left corner</param>
        /// <param name="topRight">If we should have a rounded Top Right corner</param>
        /// <param name="bottomRight">If we should have a rounded Bottom Right corner</param>
        /// <param name="bottomLeft">If we should have a rounded Bottom Left corner</param>
        public static Path RoundedRect (float leftX, float topY, float rightX, float bottomY, float rx, float ry, bool topLeft, bool topRight, bool bottomRight, bool bottomLeft)
        {
            var path = new Path ();

            if (rx < 0){
                rx = 0;
            }

            if (ry < 0) {
                ry = 0;
            }

            var width = rightX - leftX;
            var height = bottomY - topY;
            
            // The radii are capped at half the width and height so the straight edge lengths never
            // go negative. For example, a 20 px wide rectangle with rx 15 uses rx 10.
            if (rx > width / 2.0f){
                rx = width / 2.0f;
            }
            
            if (ry > height / 2.0f){
                ry = height / 2.0f;
            }
            
            var widthMinusCorners = width - (2.0f * rx);
            var heightMinusCorners = height - (2.0f * ry);
            
            // The path starts on the right edge, just below the top-right corner, and goes
            // counter-clockwise with relative moves. Each unrounded corner is drawn as two
            // straight lines so the edge lengths stay the same.
            path.MoveTo (rightX, topY + ry);
            
            if (topRight) {
                path.RQuadTo (0, -ry, -rx, -ry);
            } else {
                path.RLineTo (0, -ry);
                path.RLineTo (-rx, 0);
            }
            
            path.RLineTo (-widthMinusCorners, 0);
            
            if (topLeft) {
                path.RQuadTo (-rx, 0, -rx, ry);
            } else {
                path.RLineTo (-rx, 0);
                path.RLineTo (0, ry);
            }
            path.RLineTo (0, heightMinusCorners);
            
            if (bottomLeft) {
                path.RQuadTo (0, ry, rx, ry);
            } else {
                path.RLineTo (0, ry);
                path.RLineTo (rx, 0);
            }
            
            path.RLineTo (widthMinusCorners, 0);
            
            if (bottomRight) {
                path.RQuadTo (rx, 0, rx, -ry);
            } else {
                path.RLineTo (rx, 0);
                path.RLineTo (0, -ry);
            }
            
            path.RLineTo (0, -heightMinusCorners);
            
            path.Close ();
            
            return path;
        }
    }
}
