/*
 * Describes one timed marker within a media file, filled from JSON through attributed properties
 * with internal setters. Equality looks only at StartTime, so two markers starting at the same
 * moment compare equal even when their labels, captions or durations differ.
 */
using Newtonsoft.Json;
using System;

namespace Bradano.Meps.PubMedia.Metadata
{
    internal sealed class Marker : IMarker, IEquatable<IMarker>
    {
        [JsonProperty("mepsParagraphId")]
        public int? MepsParagraphId { get; internal set; }

        [JsonProperty("label")]
        public string Label { get; internal set; } = string.Empty;

        [JsonProperty("caption")]
        public string Caption { get; internal set; } = string.Empty;

        [JsonProperty("verseNumber")]
        public int? VerseNumber { get; internal set; }

        [JsonProperty("startTime")]
        public TimeSpan StartTime { get; internal set; }

        [JsonProperty("duration")]
        public TimeSpan Duration { get; internal set; }

        [JsonProperty("beginTransitionDuration")]
        public TimeSpan? BeginTransitionDuration { get; internal set; }

        [JsonProperty("endTransitionDuration")]
        public TimeSpan? EndTransitionDuration { get; internal set; }

        public bool Equals(IMarker other)
        {
            return this.StartTime == other.StartTime;
        }

        public override bool Equals(object obj)
        {
            // Any IMarker implementation qualifies here, not just Marker, and its StartTime alone
            // decides the result.
            if (obj is IMarker other)
            {
                return Equals(other);
            }
            return false;
        }

        /// <summary>
        /// Hashing StartTime alone keeps GetHashCode consistent with Equals, so a HashSet of
        /// markers keeps one entry per start time.
        /// </summary>
        public override int GetHashCode()
        {
            return StartTime.GetHashCode();
        }
    }
}
