// Stand-in for Android.Graphics (Mono.Android): colours and colour filters.
namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        public static implicit operator int(Color color) => color.ToArgb();
    }

    public class ColorFilter : Java.Lang.Object
    {
        public ColorFilter(int color)
        {
            Color = color;
        }

        public int Color { get; }
    }
}
