using System;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    /// <summary>
    /// Converts between the playback media type, the stored MEPS major type and MIME types. A
    /// value with no playback counterpart (a document, an unknown type, a non-media MIME type)
    /// throws.
    /// </summary>
    internal static class MediaTypeEx
    {
        internal static MepsMajorMultimediaType ParseMajorType(this PlaybackMediaType mediaType) => mediaType switch
        {
            PlaybackMediaType.Audio => MepsMajorMultimediaType.Audio,
            PlaybackMediaType.Video => MepsMajorMultimediaType.Video,
            PlaybackMediaType.Image => MepsMajorMultimediaType.Image,
            _ => throw new ArgumentOutOfRangeException(nameof(mediaType), mediaType, null)
        };

        internal static PlaybackMediaType ParseMediaType(this MepsMajorMultimediaType majorType) => majorType switch
        {
            MepsMajorMultimediaType.Audio => PlaybackMediaType.Audio,
            MepsMajorMultimediaType.Video => PlaybackMediaType.Video,
            MepsMajorMultimediaType.Image => PlaybackMediaType.Image,
            _ => throw new ArgumentOutOfRangeException(nameof(majorType), majorType, null)
        };

        /// <summary>
        /// Goes by the MIME top-level type: "video/mp4" is Video, "image/jpeg" is Image.
        /// </summary>
        internal static PlaybackMediaType ParseMediaType(this string mimeType) => mimeType.Split('/')[0].ToLowerInvariant() switch
        {
            "audio" => PlaybackMediaType.Audio,
            "video" => PlaybackMediaType.Video,
            "image" => PlaybackMediaType.Image,
            _ => throw new ArgumentException("Not an audio, video or image MIME type: " + mimeType, nameof(mimeType))
        };
    }
}
