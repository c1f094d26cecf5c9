using System;

namespace Bradano.RenreRix.App.Player
{
    public enum MediaSourceType
    {
        Video,
        Audio,
        Image,
    }

    /// <summary>
    /// A file or stream the player plays; Duration is set for still images, which play for a
    /// given time.
    /// </summary>
    public sealed class PlayerMediaSource
    {
        public PlayerMediaSource(Uri source, bool isRemote, MediaSourceType mediaType, string label)
            : this(source, isRemote, mediaType, label, null)
        {
        }

        public PlayerMediaSource(Uri source, bool isRemote, MediaSourceType mediaType, string label, TimeSpan? duration)
        {
            Source = source;
            IsRemote = isRemote;
            MediaType = mediaType;
            Label = label;
            Duration = duration;
        }

        public Uri Source { get; }

        public bool IsRemote { get; }

        public MediaSourceType MediaType { get; }

        public string Label { get; }

        public TimeSpan? Duration { get; }
    }
}
