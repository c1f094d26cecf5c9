// Stand-in for Android.Graphics.Drawables (Mono.Android): drawables that draw onto a canvas within
// their bounds: a bitmap, a colour, a two-colour gradient and the app's vector drawables (read from
// its drawable/NAME.xml resources by ContextCompat.GetDrawable as their size and fill colour).
using System;
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;

        public virtual int IntrinsicWidth => -1;

        public virtual int IntrinsicHeight => -1;

        public Rect Bounds { get; } = new Rect();

        public void SetBounds(int left, int top, int right, int bottom) => Bounds.Set(left, top, right, bottom);

        /// <summary>
        /// Android's Drawable is abstract; here the base class fills its bounds with the colour
        /// filter's colour, or with transparent when none is set.
        /// </summary>
        public virtual void Draw(Canvas canvas) => Fill(canvas, (x, y) => ColorFilter?.Color ?? 0);

        protected void Fill(Canvas canvas, Func<int, int, int> colorAt)
        {
            var paint = new Paint();
            for (var y = Bounds.Top; y < Bounds.Bottom; y++)
            {
                for (var x = Bounds.Left; x < Bounds.Right; x++)
                {
                    paint.Color = new Color(colorAt(x - Bounds.Left, y - Bounds.Top));
                    canvas.DrawRect(x, y, x + 1, y + 1, paint);
                }
            }
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
            // Bounds start at the bitmap's size here; Android's drawables start with empty bounds
            // until SetBounds is called.
            SetBounds(0, 0, bitmap.Width, bitmap.Height);
        }

        public Bitmap Bitmap { get; }

        public override int IntrinsicWidth => Bitmap.Width;

        public override int IntrinsicHeight => Bitmap.Height;

        /// <summary>
        /// The colour filter is not applied here, unlike Android, which tints the drawn bitmap with
        /// it.
        /// </summary>
        public override void Draw(Canvas canvas) =>
            canvas.DrawBitmap(Bounds.Width() == Bitmap.Width && Bounds.Height() == Bitmap.Height || Bounds.Width() <= 0 || Bounds.Height() <= 0
                ? Bitmap
                : Bitmap.CreateScaledBitmap(Bitmap, Bounds.Width(), Bounds.Height(), false), Bounds.Left, Bounds.Top, null);
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }

        public override void Draw(Canvas canvas) => Fill(canvas, (x, y) => Color);
    }

    /// <summary>A vector drawable of the app: its intrinsic size, filled with its path colour.</summary>
    public class VectorDrawable : Drawable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly Color _fill;

        internal VectorDrawable(int width, int height, Color fill)
        {
            (_width, _height, _fill) = (width, height, fill);
        }

        public override int IntrinsicWidth => _width;

        public override int IntrinsicHeight => _height;

        public override void Draw(Canvas canvas) => Fill(canvas, (x, y) => _fill);
    }

    public class GradientDrawable : Drawable
    {
        public enum Orientation
        {
            TopBottom,
            BottomTop,
            LeftRight,
            RightLeft
        }

        public GradientDrawable(Orientation orientation, int[] colors)
        {
            GradientOrientation = orientation;
            Colors = colors;
        }

        public Orientation GradientOrientation { get; }

        public int[] Colors { get; }

        /// <summary>Blends the first colour into the last along the orientation.</summary>
        public override void Draw(Canvas canvas) => Fill(canvas, (x, y) =>
        {
            var t = GradientOrientation switch
            {
                Orientation.TopBottom => y / (double)Math.Max(1, Bounds.Height() - 1),
                Orientation.BottomTop => 1 - y / (double)Math.Max(1, Bounds.Height() - 1),
                Orientation.LeftRight => x / (double)Math.Max(1, Bounds.Width() - 1),
                _ => 1 - x / (double)Math.Max(1, Bounds.Width() - 1)
            };
            // Only the first and last colours are used; Android blends through every colour in the
            // array.
            var (a, b) = (new Color(Colors[0]), new Color(Colors[^1]));
            int Mix(byte from, byte to) => (int)(from + (to - from) * t);
            return new Color(Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B), Mix(a.A, b.A));
        });
    }
}
