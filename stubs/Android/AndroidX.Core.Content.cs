// Stand-in for AndroidX.Core.Content (Xamarin.AndroidX.Core): ContextCompat and FileProvider,
// whose content:// URIs the stand-in's ContentResolver opens.
using Android.Content;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => context.GetExternalFilesDirs(type);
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
