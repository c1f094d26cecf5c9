// Stand-in for Android.Content.Res (Mono.Android): assets read from the device's assets folder.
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
