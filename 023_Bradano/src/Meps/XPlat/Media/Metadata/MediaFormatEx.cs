/*
 * Maps each media format to the subtype half of its MIME type; MediaFileMetadata.FromStream uses
 * it to build strings such as video/3gpp.
 */
using System.Collections.Generic;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    internal static class MediaFormatEx
    {
        private static readonly IReadOnlyDictionary<MediaFormat, string> _codeLookup = new Dictionary<MediaFormat, string>
        {
            [MediaFormat.Jpeg]       = "jpeg",
            [MediaFormat.Png]        = "png",
            [MediaFormat.HeicImage]  = "heic",
            [MediaFormat.HeifImage]  = "heif",
            [MediaFormat.HeifSeqImage] = "heif-sequence",
            [MediaFormat.Mp3]        = "mp3",
            [MediaFormat.Mp4]        = "mp4",
            [MediaFormat.QuickTime]  = "quicktime",
            [MediaFormat.ThreeGpp]   = "3gpp",
        };

        internal static string GetMinorMimeType(this MediaFormat format)
        {
            // Formats absent from the table give null rather than throwing.
            if (!_codeLookup.TryGetValue(format, out string code))
            {
                return null;
            }

            return code;
        }
    }
}
