namespace Bradano.Meps.XPlat.Media.Models
{
    using System;

    /// <summary>
    /// Respresents a video trimmer or clipper with source state auto-loading and reporting built-in.
    /// </summary>
    public interface ITrimmer
    {
        /// <summary>
        /// Source media, video only.
        /// </summary>
        VideoSource Source { get; }

        /// <summary>
        /// Trimmed clip start time.
        /// </summary>
        TimeSpan StartTime { get; }

        /// <summary>
        /// Trimmed clip end time.
        /// </summary>
        TimeSpan EndTime { get; }

        /// <summary>
        /// An amount TimeSpan after the start time to use as a resume time from the given location, used by players, otherwise ignored.
        /// </summary>
        TimeSpan StartOffset { get; }

        /// <summary>
        /// An amount TimeSpan prior to the end time to use as a resume time from the given location, used by players, otherwise ignored.
        /// </summary>
        TimeSpan EndOffset { get; }

        /// <summary>
        /// Playback position; used by players, otherwise ignored.
        /// </summary>
        TimeSpan Position { get; }

        /// <summary>
        /// Raised when the source's state has changed.
        /// </summary>
        IObservable<SourceState> SourceStateChanged { get; }

        /// <summary>
        /// Raised when the start offset has changed (i.e. start time or overlay start duration).
        /// </summary>
        IObservable<TimeSpan> StartOffsetChanged { get; }

        /// <summary>
        /// Raised when the end offset has changed (i.e. end time or overlay end duration).
        /// </summary>
        IObservable<TimeSpan> EndOffsetChanged { get; }

        /// <summary>
        /// Reloads the currently active source.
        /// </summary>
        void Reload();
    }
}
