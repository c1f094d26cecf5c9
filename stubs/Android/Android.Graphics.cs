// Stand-in for Android.Graphics (Mono.Android): colours and colour filters; bitmaps held as ARGB
// pixels that BitmapFactory decodes and Compress encodes (JPEG through LibJpeg.NET, PNG through
// BigGustave); a canvas that really draws bitmaps, lines and filled paths onto a bitmap.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BitMiracle.LibJpeg;
using BigGustave;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public Color(int argb) : this((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF, (argb >> 24) & 0xFF)
        {
        }

        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A { get; set; }

        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Magenta => new Color(255, 0, 255);
        public static Color Transparent => new Color(0, 0, 0, 0);

        public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);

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

    public static class PorterDuff
    {
        public enum Mode
        {
            SrcIn
        }
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) : base(color)
        {
            Mode = mode;
        }

        public PorterDuff.Mode Mode { get; }
    }

    public class PointF : Java.Lang.Object
    {
        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;

        public void Set(int left, int top, int right, int bottom)
        {
            (Left, Top, Right, Bottom) = (left, top, right, bottom);
        }
    }

    /// <summary>Turns of a multiple of 90 degrees, the only transforms the app asks for.</summary>
    public class Matrix : Java.Lang.Object
    {
        public float Rotation { get; private set; }

        /// <summary>
        /// Only the angle is kept, turning about the origin; Android's Matrix also keeps scale,
        /// skew and translation.
        /// </summary>
        public bool PostRotate(float degrees)
        {
            Rotation = ((Rotation + degrees) % 360 + 360) % 360;
            return true;
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public enum Config
        {
            Argb8888
        }

        public enum CompressFormat
        {
            Jpeg,
            Png
        }

        internal Bitmap(int width, int height, int[] pixels = null)
        {
            if (width <= 0 || height <= 0)
            {
                // ArgumentException here; on Android the same check raises
                // Java.Lang.IllegalArgumentException.
                throw new ArgumentException("width and height must be > 0");
            }

            Width = width;
            Height = height;
            Pixels = pixels ?? new int[width * height];
        }

        internal int[] Pixels { get; }

        public int Width { get; }

        public int Height { get; }

        public bool IsRecycled { get; private set; }

        /// <summary>
        /// No bounds check here: x equal to Width reads the first pixel of the next row instead of
        /// throwing IllegalArgumentException as Android does.
        /// </summary>
        public int GetPixel(int x, int y) => Pixels[y * Width + x];

        public void SetPixel(int x, int y, int color) => Pixels[y * Width + x] = color;

        /// <summary>
        /// Only a flag here; the pixels stay readable, whereas Android throws IllegalStateException
        /// when a recycled bitmap is read.
        /// </summary>
        public void Recycle() => IsRecycled = true;

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);

        /// <summary>The part of the source at x, y, turned by the matrix (a multiple of 90 degrees).</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // Angles are cut down to whole quarter turns here, so 45 degrees copies the part
            // unturned and 270 gives 3 turns; Android turns by any angle.
            var turns = (int)((m?.Rotation ?? 0) / 90) % 4;
            var swap = turns % 2 == 1;
            var result = new Bitmap(swap ? height : width, swap ? width : height);
            for (var sy = 0; sy < height; sy++)
            {
                for (var sx = 0; sx < width; sx++)
                {
                    var (dx, dy) = turns switch
                    {
                        1 => (height - 1 - sy, sx),
                        2 => (width - 1 - sx, height - 1 - sy),
                        3 => (sy, width - 1 - sx),
                        _ => (sx, sy)
                    };
                    result.SetPixel(dx, dy, source.GetPixel(x + sx, y + sy));
                }
            }

            return result;
        }

        /// <summary>Nearest-neighbour scaling (bilinear when filter is set is not needed by the app).</summary>
        public static Bitmap CreateScaledBitmap(Bitmap source, int width, int height, bool filter)
        {
            var result = new Bitmap(width, height);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    result.SetPixel(x, y, source.GetPixel(x * source.Width / width, y * source.Height / height));
                }
            }

            return result;
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format == CompressFormat.Jpeg)
            {
                var rows = Enumerable.Range(0, Height)
                    .Select(y => new SampleRow(Enumerable.Range(0, Width)
                        .SelectMany(x => new[] { (byte)(GetPixel(x, y) >> 16), (byte)(GetPixel(x, y) >> 8), (byte)GetPixel(x, y) })
                        .ToArray(), Width, 8, 3))
                    .ToArray();
                using (var image = new JpegImage(rows, Colorspace.RGB))
                {
                    image.WriteJpeg(stream, new CompressionParameters { Quality = quality });
                }

                return true;
            }

            var builder = PngBuilder.Create(Width, Height, true);
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    var c = new Color(GetPixel(x, y));
                    builder.SetPixel(new Pixel(c.R, c.G, c.B, c.A, false), x, y);
                }
            }

            builder.Save(stream);
            return true;
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) =>
            Task.Run(() => Compress(format, quality, stream));
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
            public string OutMimeType { get; set; }
        }

        /// <summary>
        /// Decodes a JPEG or PNG; bounds only when asked, and every InSampleSize-th pixel otherwise.
        /// Null when the data is no image it can read.
        /// </summary>
        public static Bitmap DecodeStream(Stream stream, Rect outPadding = null, Options opts = null)
        {
            // OutPadding is never written here, unlike Android, which fills it from a nine-patch.
            opts ??= new Options();
            var data = new MemoryStream();
            stream.CopyTo(data);
            var bytes = data.ToArray();
            int width, height;
            Func<int, int, int> pixel;
            try
            {
                // Only JPEG and PNG signatures are recognised; formats Android also decodes, such
                // as WebP, GIF or BMP, give null here.
                if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
                {
                    var jpeg = new JpegImage(new MemoryStream(bytes));
                    var rows = Enumerable.Range(0, jpeg.Height).Select(jpeg.GetRow).ToArray();
                    (width, height, opts.OutMimeType) = (jpeg.Width, jpeg.Height, "image/jpeg");
                    pixel = (x, y) =>
                    {
                        var sample = rows[y][x];
                        return sample.ComponentCount >= 3
                            ? new Color(sample[0], sample[1], sample[2])
                            : new Color(sample[0], sample[0], sample[0]);
                    };
                }
                else if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P')
                {
                    var png = Png.Open(bytes);
                    (width, height, opts.OutMimeType) = (png.Width, png.Height, "image/png");
                    pixel = (x, y) =>
                    {
                        var p = png.GetPixel(x, y);
                        return new Color(p.R, p.G, p.B, p.A);
                    };
                }
                else
                {
                    opts.OutMimeType = null;
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            (opts.OutWidth, opts.OutHeight) = (width, height);
            if (opts.InJustDecodeBounds)
            {
                return null;
            }

            // The sample size is used as given here, so 3 keeps every third pixel; Android rounds
            // it down to a power of two, so 3 acts as 2.
            var sampleSize = Math.Max(1, opts.InSampleSize);
            var bitmap = new Bitmap(Math.Max(1, width / sampleSize), Math.Max(1, height / sampleSize));
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    bitmap.SetPixel(x, y, pixel(x * sampleSize, y * sampleSize));
                }
            }

            return bitmap;
        }

        public static Task<Bitmap> DecodeStreamAsync(Stream stream, Rect outPadding = null, Options opts = null) =>
            Task.Run(() => DecodeStream(stream, outPadding, opts));

        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? DecodeStream(File.OpenRead(pathName)) : null;
    }

    public class Shader : Java.Lang.Object
    {
        public enum TileMode
        {
            Clamp
        }

        internal virtual int ColorAt(int x, int y) => 0;
    }

    public class BitmapShader : Shader
    {
        private readonly Bitmap _bitmap;

        /// <summary>
        /// The tile modes are ignored; ColorAt always clamps to the edge pixels.
        /// </summary>
        public BitmapShader(Bitmap bitmap, TileMode tileX, TileMode tileY)
        {
            _bitmap = bitmap;
        }

        internal override int ColorAt(int x, int y) =>
            _bitmap.GetPixel(Math.Clamp(x, 0, _bitmap.Width - 1), Math.Clamp(y, 0, _bitmap.Height - 1));
    }

    public class Paint : Java.Lang.Object
    {
        private Color _color = Color.Black;

        /// <summary>
        /// Kept but never read by any drawing here; edges stay hard where Android would smooth
        /// them.
        /// </summary>
        public bool AntiAlias { get; set; }

        public Color Color
        {
            get => _color;
            set => _color = value;
        }

        public int Alpha
        {
            get => _color.A;
            set => _color.A = (byte)value;
        }

        public float StrokeWidth { get; set; }

        public Shader Shader { get; private set; }

        public Shader SetShader(Shader shader) => Shader = shader;
    }

    /// <summary>A path kept as closed polygons; quadratic curves are flattened into short lines.</summary>
    public class Path : Java.Lang.Object
    {
        internal List<List<(float X, float Y)>> Contours { get; } = new List<List<(float, float)>>();

        private (float X, float Y) Last => Contours.Count > 0 && Contours[^1].Count > 0 ? Contours[^1][^1] : (0, 0);

        public void MoveTo(float x, float y) => Contours.Add(new List<(float, float)> { (x, y) });

        /// <summary>
        /// Without an earlier MoveTo this throws here, as Contours is empty; Android starts the
        /// path at (0, 0).
        /// </summary>
        public void RLineTo(float dx, float dy) => Contours[^1].Add((Last.X + dx, Last.Y + dy));

        public void RQuadTo(float dx1, float dy1, float dx2, float dy2)
        {
            var start = Last;
            // Eight straight pieces stand for the curve: at i = 4, t = 0.5 and the point is start
            // + 0.5·d1 + 0.25·d2.
            for (var i = 1; i <= 8; i++)
            {
                var t = i / 8f;
                Contours[^1].Add((
                    start.X + 2 * (1 - t) * t * dx1 + t * t * dx2,
                    start.Y + 2 * (1 - t) * t * dy1 + t * t * dy2));
            }
        }

        /// <summary>
        /// Empty here; DrawPath closes every contour anyway, as Android's fill does.
        /// </summary>
        public void Close()
        {
        }
    }

    public class SurfaceTexture : Java.Lang.Object
    {
        /// <summary>
        /// Nothing is created here and the texture name is ignored, unlike Android, which backs it
        /// with an OpenGL texture.
        /// </summary>
        public SurfaceTexture(int texName)
        {
        }
    }

    /// <summary>Draws onto a bitmap, with a translation that Save/Restore keep.</summary>
    public class Canvas : Java.Lang.Object
    {
        private readonly Bitmap _bitmap;
        private readonly Stack<(float, float)> _saved = new Stack<(float, float)>();
        private float _dx;
        private float _dy;

        public Canvas(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public int Width => _bitmap.Width;

        public int Height => _bitmap.Height;

        public int Save()
        {
            _saved.Push((_dx, _dy));
            return _saved.Count;
        }

        /// <summary>
        /// With no matching Save this throws InvalidOperationException here; Android throws
        /// IllegalStateException for the underflow.
        /// </summary>
        public void Restore() => (_dx, _dy) = _saved.Pop();

        public void Translate(float dx, float dy)
        {
            _dx += dx;
            _dy += dy;
        }

        /// <summary>
        /// The paint is ignored, so its alpha does not fade the bitmap as it does on Android.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    Plot((int)(left + x), (int)(top + y), bitmap.GetPixel(x, y));
                }
            }
        }

        /// <summary>
        /// Lines are widened here by StrokeWidth / 2 on each side, vertically when horizontal and
        /// horizontally otherwise; width 4 gives five pixels across, and the paint's shader is not
        /// used.
        /// </summary>
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            var steps = (int)Math.Max(Math.Abs(stopX - startX), Math.Abs(stopY - startY)) + 1;
            var half = (int)(Math.Max(1, paint.StrokeWidth) / 2);
            for (var i = 0; i <= steps; i++)
            {
                var x = startX + (stopX - startX) * i / steps;
                var y = startY + (stopY - startY) * i / steps;
                for (var w = -half; w <= half; w++)
                {
                    Plot((int)(x + (startY == stopY ? 0 : w)), (int)(y + (startY == stopY ? w : 0)), paint.Color);
                }
            }
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            for (var y = (int)top; y < (int)bottom; y++)
            {
                for (var x = (int)left; x < (int)right; x++)
                {
                    Plot(x, y, paint.Shader?.ColorAt(x, y) ?? paint.Color);
                }
            }
        }

        /// <summary>Fills the path (even-odd rule), with the paint's shader or colour.</summary>
        public void DrawPath(Path path, Paint paint)
        {
            // Even-odd filling here; Android's Path defaults to the winding rule, so overlapping
            // contours fill differently.
            var edges = path.Contours
                .SelectMany(c => c.Zip(c.Skip(1).Append(c[0]), (a, b) => (a, b)))
                .Where(e => e.a.Y != e.b.Y)
                .ToList();
            if (edges.Count == 0)
            {
                return;
            }

            var top = (int)Math.Floor(edges.Min(e => Math.Min(e.a.Y, e.b.Y)));
            var bottom = (int)Math.Ceiling(edges.Max(e => Math.Max(e.a.Y, e.b.Y)));
            for (var y = top; y < bottom; y++)
            {
                var cy = y + 0.5f;
                var xs = edges
                    .Where(e => (e.a.Y <= cy) != (e.b.Y <= cy))
                    .Select(e => e.a.X + (cy - e.a.Y) * (e.b.X - e.a.X) / (e.b.Y - e.a.Y))
                    .OrderBy(x => x)
                    .ToList();
                for (var i = 0; i + 1 < xs.Count; i += 2)
                {
                    for (var x = (int)Math.Round(xs[i]); x < (int)Math.Round(xs[i + 1]); x++)
                    {
                        Plot(x, y, paint.Shader?.ColorAt(x, y) ?? paint.Color);
                    }
                }
            }
        }

        /// <summary>Source-over blending of one pixel, clipped to the bitmap.</summary>
        private void Plot(int x, int y, int argb)
        {
            // Offsets are truncated to whole pixels, so a translation of 0.7 moves nothing;
            // Android keeps fractional translations.
            x += (int)_dx;
            y += (int)_dy;
            if (x < 0 || y < 0 || x >= _bitmap.Width || y >= _bitmap.Height)
            {
                return;
            }

            var src = new Color(argb);
            var dst = new Color(_bitmap.GetPixel(x, y));
            int Mix(byte s, byte d) => (s * src.A + d * (255 - src.A)) / 255;
            _bitmap.SetPixel(x, y, new Color(Mix(src.R, dst.R), Mix(src.G, dst.G), Mix(src.B, dst.B), Math.Max(src.A, dst.A)));
        }
    }
}
