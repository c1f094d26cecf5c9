using Bradano.Meps.XPlat.IO;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.XPlat.Media.Metadata;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    /// <summary>
    /// Defines the outcome of an attempt to sideload a media file.
    /// </summary>
    public sealed class MediaSideload
    {
        /// <summary>
        /// Only the attempt result is required. The other values stay null when they are not
        /// supplied, for example after a failed attempt.
        /// </summary>
        internal MediaSideload(
            MediaSideloadAttemptResult mediaSideloadAttemptResult,
            string filename = null,
            IVideoFileMetadata videoFileMetadata = null,
            IMediaCard mediaCard = null)
        {
            this.MediaSideloadAttemptResult = mediaSideloadAttemptResult;
            this.Filename = filename;
            this.VideoFileMetadata = videoFileMetadata;
            this.MediaCard = mediaCard;
        }

        /// <summary>
        /// The status of the attempt to sideload the media file.
        /// </summary>
        public MediaSideloadAttemptResult MediaSideloadAttemptResult { get; }

        /// <summary>
        /// The name of the media file.
        /// </summary>
        public string Filename { get; }

        /// <summary>
        /// Metadata for the video file, if provided.
        /// </summary>
        public IVideoFileMetadata VideoFileMetadata { get; }

        /// <summary>
        /// The media card for the media file, if provided.
        /// </summary>
        public IMediaCard MediaCard { get; }
    }
}
