// Stand-in for AndroidX.Core.Content (Xamarin.AndroidX.Core): ContextCompat (external folders, the
// app's vector drawables read from its drawable/NAME.xml resources) and FileProvider, whose
// content:// URIs the stand-in's ContentResolver opens.
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => context.GetExternalFilesDirs(type);

        /// <summary>A vector drawable of the app: its width and height, filled with its first path's colour.</summary>
        public static Drawable GetDrawable(Context context, int id)
        {
            var (resourceClass, name) = LayoutInflater.FindResource("Drawable", id);
            using (var stream = resourceClass.Assembly.GetManifestResourceStream("drawable/" + name + ".xml")
                ?? throw new Android.Content.Res.Resources.NotFoundException("drawable/" + name + ".xml is not shipped"))
            {
                var vector = XElement.Load(stream);
                string Attribute(XElement element, string local) => element?.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;
                var fill = Attribute(vector.Descendants().FirstOrDefault(e => e.Name.LocalName == "path"), "fillColor") ?? "#FF000000";
                var argb = System.Convert.ToUInt32(fill.TrimStart('#'), 16);
                return new VectorDrawable(
                    LayoutInflater.Dimension(Attribute(vector, "width")),
                    LayoutInflater.Dimension(Attribute(vector, "height")),
                    new Color((int)(fill.Length == 7 ? argb | 0xFF000000 : argb)));
            }
        }
    }

    public class FileProvider : Java.Lang.Object
    {
        private const string Root = "/root";

        /// <summary>content://AUTHORITY/root/PATH for a file the app (or the device) shares.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse(new System.UriBuilder("content", authority) { Path = Root + file.AbsolutePath }.Uri.AbsoluteUri);

        internal static string PathOf(Android.Net.Uri uri) =>
            uri.Path.StartsWith(Root + "/") ? uri.Path.Substring(Root.Length) : throw new Java.IO.FileNotFoundException(uri.ToString());
    }
}
