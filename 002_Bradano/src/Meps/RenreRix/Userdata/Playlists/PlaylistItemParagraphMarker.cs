using System;
using System.Collections.Generic;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    /// <summary>
    /// Represents a marker for a playlist item mapped to publication paragraphs and or a document location.
    /// </summary>
    public sealed class PlaylistItemParagraphMarker
    {
        /// <summary>
        /// Values are stored as given with no checks, so null ranges or label, and negative or zero
        /// times, pass through unchanged.
        /// </summary>
        public PlaylistItemParagraphMarker(IEnumerable<PlaylistItemMarkerParagraphRange> paragraphRanges, string label,
            TimeSpan markerStartTime, TimeSpan markerDuration, TimeSpan markerEndTransitionDuration)
        {
            // The ranges sequence is kept by reference, so a lazy or mutable source is re-read
            // each time Ranges is enumerated.
            Ranges = paragraphRanges;
            Label = label;
            MarkerStartTime = markerStartTime;
            MarkerDuration = markerDuration;
            MarkerEndTransitionDuration = markerEndTransitionDuration;
        }

        /// <summary>
        /// The matched paragraph ranges from either the MepsDocumentId or      
        /// the paragraphs that make up a playlist item marker range.
        /// </summary>
        public IEnumerable<PlaylistItemMarkerParagraphRange> Ranges { get; }

        /// <summary>
        /// The marker label if provided.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// The marker start time.
        /// </summary>
        /// <remarks>
        /// This can be overridden by the user and result in a custom start time for playback.
        /// </remarks>
        public TimeSpan MarkerStartTime { get; }

        /// <summary>
        /// The mark duration.
        /// </summary>
        public TimeSpan MarkerDuration { get; }

        /// <summary>
        /// The marker duration of the end transition effect when playing.
        /// </summary>
        /// <remarks>
        /// When playback is resumed, different subtitles emerge and start playing at their respective start time. When a 
        /// subtitle is playing close to its end time, it will stop being displayed smoothly over a transition duration.
        /// </remarks>
        public TimeSpan MarkerEndTransitionDuration { get; }
    }
}
