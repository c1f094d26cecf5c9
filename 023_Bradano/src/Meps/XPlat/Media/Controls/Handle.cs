/*
 * Holds one draggable marker of the trim control: its bitmap, its pixel Position, the time Value
 * it stands for, and the last touch x used to turn finger movement into a drag delta. The
 * constructor turns any drawable into a bitmap and gives the trim handles a higher Level than the
 * position bar. Value records whether it has ever been set, so layout can tell a real time from
 * the default zero.
 */
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class Handle
    {
        double _value;

        public Handle(HandleType handleType, Drawable drawable)
        {
            HandleType = handleType;
            Bitmap = DrawableToBitmap(drawable);
            switch (handleType)
            {
                case HandleType.Left:
                case HandleType.Right:
                    // Level 2 beats the position bar's 1 when a touch is near more than one
                    // handle.
                    Level = 2;
                    break;
                case HandleType.PositionBar:
                    Level = 1;
                    break;
            }
        }

        public HandleType HandleType { get; }

        public Bitmap Bitmap { get; private set; }

        public int Width => Bitmap.Width;

        public int Height => Bitmap.Height;

        public double Level { get; }

        public double Position { get; set; }

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                // Set on every assignment, including zero, so a zero start offset still counts as
                // a real value.
                ValueInitialized = true;
            }
        }

        public bool ValueInitialized { get; private set; }

        public double LastTouchX { get; set; }

        public void SetDrawable(Drawable drawable)
        {
            Bitmap = DrawableToBitmap(drawable);
        }

        /// <summary>
        /// A BitmapDrawable hands back its own bitmap. Any other drawable is drawn at its intrinsic
        /// size into a new ARGB bitmap.
        /// </summary>
        Bitmap DrawableToBitmap(Drawable drawable)
        {
            if (drawable is BitmapDrawable bitmapDrawable)
            {
                return bitmapDrawable.Bitmap;
            }

            var bitmap = Bitmap.CreateBitmap(drawable.IntrinsicWidth, drawable.IntrinsicHeight, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            // A drawable paints only inside its bounds, so they are stretched to the whole new
            // bitmap before drawing.
            drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
            drawable.Draw(canvas);
            return bitmap;
        }
    }
}
