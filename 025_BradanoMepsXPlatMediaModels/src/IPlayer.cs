namespace Bradano.Meps.XPlat.Media.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Playable media with source state auto-loading and reporting built-in.
    /// </summary>
    public interface IPlayer
    {
        /// <summary>
        /// Currently active source.
        /// </summary>
        IMediaSource Source { get; }

        /// <summary>
        /// A collection of video sources by available resolution.
        /// </summary>
        IEnumerable<IMediaSource> SourceResolutions { get; }

        /// <summary>
        /// The active trimmer start time; default <see cref="TimeSpan.Zero"/>
        /// </summary>
        TimeSpan StartTime { get; }

        /// <summary>
        /// The active trimmer end time; default <see cref="TimeSpan.Zero"/>
        /// </summary>
        TimeSpan EndTime { get; }

        /// <summary>
        /// An amount TimeSpan after the start time to use as a resume time from the given location.
        /// </summary>
        TimeSpan StartOffset { get; }

        /// <summary>
        /// A collection of times to leave bookmarks throughout the video; defaults to an empty collection.
        /// </summary>
        IEnumerable<TimeSpan> CueTimes { get; }

        /// <summary>
        /// An action to take when a cue is triggered; defaults to <see cref="PlayerCueAction.None"/>.
        /// </summary>
        PlayerCueAction CueAction { get; }

        /// <summary>
        /// If true, video is automatically played; defaults to <code>true</code>.
        /// </summary>
        bool AutoPlay { get; }

        /// <summary>
        /// Determine whether or not controls are automatically hidden while the video is playing.
        /// </summary>
        bool AllowAutoHide { get; }

        /// <summary>
        /// Determine whether or not the video controls are shown when the player is first shown.
        /// </summary>
        bool AllowControls { get; }

        /// <summary>
        /// Determine whether gesture playback, such as: play/pause, seek, and so forth, are enabled.
        /// </summary>
        bool AllowGestures { get; }

        /// <summary>
        /// Determine whether keyboard playback, such as: play/pause and so forth, are enabled.
        /// Applies to only iPad.
        /// </summary>
        bool AllowKeyboard { get; }

        /// <summary>
        /// Determine whether or not the iOS Screen Lock should be disabled while the video is playing.
        /// </summary>
        bool AllowScreenLock { get; }

        /// <summary>
        /// Repeat video when it ends.
        /// </summary>
        bool Repeat { get; }

        /// <summary>
        /// Playback speed; defaults to <code>1.0</code>.
        /// </summary>
        double PlaybackRate { get; }

        /// <summary>
        /// A list of playback rates, provided by defaults or customized.
        /// </summary>
        double[] PlaybackRates { get; }

        /// <summary>
        /// Amount to skip backwards in milliseconds when using <see cref="PlayerEvent.SkipBack"/> control; defaults to <see cref="PlayerDefaults.SkipBackDuration"/>.
        /// </summary>
        int SkipBackDuration { get; }

        /// <summary>
        /// Amount to skip forward in milliseconds when using <see cref="PlayerEvent.SkipForward"/> control; defaults to <see cref="PlayerDefaults.SkipForwardDuration"/>.
        /// </summary>
        int SkipForwardDuration { get; }

        /// <summary>
        /// Configuration object for adjustable controls height, safe area insets, and reset projection options.
        /// </summary>
        PlayerConfiguration Configuration { get; }

        /// <summary>
        /// Raised when the currently active source is changed.
        /// </summary>
        IObservable<IMediaSource> SourceChanged { get; }

        /// <summary>
        /// Raised when the source's resolution has changed.
        /// </summary>
        IObservable<IMediaSource> SourceResolutionChanged { get; }

        /// <summary>
        /// Raised when the source's state has changed.
        /// </summary>
        IObservable<SourceState> SourceStateChanged { get; }

        /// <summary>
        /// Raised when the playback state has changed.
        /// </summary>
        IObservable<PlaybackState> PlaybackStateChanged { get; }

        /// <summary>
        /// Raised when the playback rate has changed.
        /// </summary>
        IObservable<double> PlaybackRateChanged { get; }

        /// <summary>
        /// Raised when the playback position has changed.
        /// </summary>
        IObservable<TimeSpan> PositionChanged { get; }

        /// <summary>
        /// Raised when playback hits a value stored in <see cref="CueTimes"/> based on platform evaluation.
        /// </summary>
        IObservable<TimeSpan> CueEvents { get; }

        /// <summary>
        /// Raised when a player event occurs, such as a transport control is used.
        /// </summary>
        IObservable<PlayerEvent> PlayerEvents { get; }

        /// <summary>
        /// Raised when controls visibility is changed.
        /// </summary>
        IObservable<bool> ControlsVisibleChanged { get; }

        /// <summary>
        /// Begins playback of the source.
        /// </summary>
        void Play();

        /// <summary>
        /// Pauses playback of the source.
        /// </summary>
        void Pause();

        /// <summary>
        /// Seeks to an absolute position in playback.
        /// <para/>In HLS (streaming video), the seek position can be defined as an absolute time into the stream, starting from 0.
        /// If the playlist is cappped (i.e. the stream will complete and push an end-note), the seek position cannot extend outside the stream.
        /// If the playlist is open (i.e. the stream is live and will not end), seek operations may have the following behavior:<para/>
        /// 1. If seeking within a DVR window, playback will resume from the new position.<para/>
        /// 2. If seeking outside the DVR window but after the start of the stream, the DVR window will shift to the end of the stream.<para/>
        /// 3. If seeking prior to the start of the stream, the DVR window will shift to the end of the stream.<para/>
        /// </summary>
        /// <param name="position">Seek position relative to 0.</param>
        void Seek(TimeSpan position);

        /// <summary>
        /// Reloads the currently active source.
        /// </summary>
        void Reload();

        /// <summary>
        /// Resets player controls to default state.
        /// </summary>
        void ResetControls();
    }
}
