/*
 * Pairs a stream with its MIME type; ImportThumbnailAsync passes both to the media importer.
 */
using System.IO;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    public sealed class Thumbnail
    {
        public Thumbnail(Stream stream, string mimeType)
        {
            Stream = stream;
            MimeType = mimeType;
        }

        public Stream Stream { get; }
        public string MimeType { get; }
    }
}
