using System;

namespace Bradano.RenreRix.Meps.JWMedia
{
    /// <summary>
    /// An installed media file, as the media collection keeps it.
    /// </summary>
    public interface IMediaCard
    {
        MediaKey MediaKey { get; }
        string Title { get; }
        TimeSpan Duration { get; }
        string FilePath { get; }
        MediaSource Source { get; }
        long FileSize { get; }

        /// <summary>
        /// The time the file was last changed where it came from; null when unknown.
        /// </summary>
        DateTimeOffset? ModifiedDateTime { get; }

        /// <summary>
        /// Null when the source gave none.
        /// </summary>
        string Checksum { get; }
    }

    public interface IVideoCard : IMediaCard
    {
        int FrameHeight { get; }
    }

    internal class MediaCard : IMediaCard
    {
        public MediaKey MediaKey { get; set; }
        public string Title { get; set; }
        public TimeSpan Duration { get; set; }
        public string FilePath { get; set; }
        public MediaSource Source { get; set; }
        public long FileSize { get; set; }
        public DateTimeOffset? ModifiedDateTime { get; set; }
        public string Checksum { get; set; }
    }

    internal sealed class VideoCard : MediaCard, IVideoCard
    {
        public int FrameHeight { get; set; }
    }
}
