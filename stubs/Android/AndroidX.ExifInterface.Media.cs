// Stand-in for AndroidX.ExifInterface.Media (Xamarin.AndroidX.ExifInterface): the orientation of a
// picture, read from its EXIF data by TagLib.
using System.IO;
using Android.Media;

namespace AndroidX.ExifInterface.Media
{
    public class ExifInterface : Java.Lang.Object
    {
        public ExifInterface(Stream inputStream)
        {
            using (var file = TagLib.File.Create(new StreamAbstraction("picture.jpg", inputStream)))
            {
                // Mirrored orientations give 0 here, unlike AndroidX, which maps them to 90, 180
                // or 270.
                RotationDegrees = ((file as TagLib.Image.File)?.ImageTag?.Orientation ?? TagLib.Image.ImageOrientation.None) switch
                {
                    TagLib.Image.ImageOrientation.RightTop => 90,
                    TagLib.Image.ImageOrientation.BottomRight => 180,
                    TagLib.Image.ImageOrientation.LeftBottom => 270,
                    _ => 0
                };
            }
        }

        public int RotationDegrees { get; }
    }
}
