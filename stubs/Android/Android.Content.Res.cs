// Stand-in for Android.Content.Res (Mono.Android): assets read from the device's assets folder,
// the device's resources (its display metrics) and a view's styled attributes.
using System.IO;
using Android.App;

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            var path = Path.Combine(AndroidDevice.AssetsPath, fileName);
            if (!File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(fileName);
            }

            return File.OpenRead(path);
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>The device's resources: its display metrics (AndroidDevice.Display).</summary>
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics => AndroidDevice.Display;

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// Styled attribute values of a view, indexed as in its styleable array. The stand-in inflates
    /// no attributes, so every read returns the fallback given.
    /// </summary>
    public class TypedArray : Java.Lang.Object
    {
        internal TypedArray(int length)
        {
            Length = length;
        }

        public int Length { get; }

        public bool GetBoolean(int index, bool defValue) => defValue;

        public int GetInt(int index, int defValue) => defValue;

        public int GetDimensionPixelSize(int index, int defValue) => defValue;

        public Android.Graphics.Color GetColor(int index, int defValue) => new Android.Graphics.Color(defValue);

        public Android.Graphics.Drawables.Drawable GetDrawable(int index) => null;

        public void Recycle()
        {
        }
    }
}
