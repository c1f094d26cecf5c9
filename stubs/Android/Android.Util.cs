// Stand-in for Android.Util (Mono.Android): the attribute set a view is inflated with and the
// display's metrics.
namespace Android.Util
{
    /// <summary>The XML attributes of an inflated view (the stand-in inflates views without them).</summary>
    public interface IAttributeSet
    {
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 2f;

        public int WidthPixels { get; set; } = 720;

        public int HeightPixels { get; set; } = 1280;
    }
}
