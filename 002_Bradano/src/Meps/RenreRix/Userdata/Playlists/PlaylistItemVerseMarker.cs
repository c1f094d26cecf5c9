using System;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    /// <summary>
    /// Represents a marker for a playlist item mapped to a Bible location.
    /// </summary>
    public sealed class PlaylistItemVerseMarker
    {
        /// <summary>
        /// A special MarkerRelativeIndex value that indicates a paragraph is not mapped 
        /// to a verse marker (this may occur when a subtitle does not map to a paragraph).
        /// </summary>
        public const uint NotMappedToVerse = uint.MaxValue;

        /// <summary>
        /// Stores the values unchecked; NotMappedToVerse is a sentinel for the verse mapping and is
        /// never produced or tested in this class.
        /// </summary>
        public PlaylistItemVerseMarker(uint verseId, string label, TimeSpan markerStartTime, TimeSpan markerDuration,
            TimeSpan endTransitionDuration)
        {
            VerseId = verseId;
            Label = label;
            MarkerStartTime = markerStartTime;
            MarkerDuration = markerDuration;
            MarkerEndTransitionDuration = endTransitionDuration;
        }

        /// <summary>
        /// The Verse Id.
        /// </summary>
        public uint VerseId { get; }

        /// <summary>
        /// The marker label if provided.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets the marker start time.
        /// </summary>
        /// <remarks>
        /// This can be overridden by the user and result in a custom start time for playback.
        /// </remarks>
        public TimeSpan MarkerStartTime { get; }

        /// <summary>
        /// Gets the mark duration.
        /// </summary>
        public TimeSpan MarkerDuration { get; }

        /// <summary>
        /// Gets the marker duration of the end transition effect when playing.
        /// </summary>
        /// <remarks>
        /// When playback is resumed, different subtitles emerge and start playing at their respective start time. When a 
        /// subtitle is playing close to its end time, it will stop being displayed smoothly over a transition duration.
        /// </remarks>
        public TimeSpan MarkerEndTransitionDuration { get; }
    }
}
