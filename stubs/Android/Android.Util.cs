// Stand-in for Android.Util (Mono.Android): the attribute set a view is inflated with and the
// display's metrics.
namespace Android.Util
{
    /// <summary>The XML attributes of an inflated view (the stand-in inflates views without them).</summary>
    public interface IAttributeSet
    {
    }

    /// <summary>The same screen as Xamarin.Essentials' DeviceDisplay stand-in describes: a 10-inch tablet's, in landscape.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1.0f;

        public int WidthPixels { get; set; } = 1280;

        public int HeightPixels { get; set; } = 800;
    }

    /// <summary>The system log: a message goes to the process's trace listeners, under its tag.</summary>
    public static class Log
    {
        public static int Warn(string tag, string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, tag);
            return 0;
        }
    }
}
