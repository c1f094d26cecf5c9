namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Default values for player models.
    /// </summary>
    public class PlayerDefaults
    {
        /// <summary>
        /// If true, video is automatically played; defaults to <code>true</code>.
        /// </summary>
        public const bool AutoPlay = true;

        /// <summary>
        /// Determine whether or not controls are automatically hidden while the video is playing; defaults to <code>true</code>.
        /// </summary>
        public const bool AllowAutoHide = true;

        /// <summary>
        /// Determine whether or not the video controls are shown when the player is first shown; defaults to <code>true</code>.
        /// </summary>
        public const bool AllowControls = true;

        /// <summary>
        /// Determine whether gesture playback, such as: play/pause, seek, and so forth, are enabled.
        /// Defaults to <code>true</code>.
        /// </summary>
        public const bool AllowGestures = true;

        /// <summary>
        /// Determine whether keyboard playback, such as: play/pause and so forth, are enabled.
        /// Applies to only iPad; defaults to <code>true</code>.
        /// </summary>
        public const bool AllowKeyboard = true;

        /// <summary>
        /// Determine whether or not the iOS Screen Lock should be disabled while the video is playing; defaults to <code>false</code>.
        /// </summary>
        public const bool AllowScreenLock = false;

        /// <summary>
        /// Repeat video when it ends; defaults to <code>false</code>.
        /// </summary>
        public const bool Repeat = false;

        /// <summary>
        /// Playback speed; defaults to <code>1.0</code>.
        /// </summary>
        public const double PlaybackRate = 1.0;

        /// <summary>
        /// Default playback rate options as displayed in player controls; defaults to [<code>0.6, 0.8, 0.9, 1.0, 1.1, 1.2, 1.4, 1.6, 1.8, 2.0</code>].
        /// </summary>
        public static readonly double[] PlaybackRates = { 0.6, 0.8, 0.9, 1.0, 1.1, 1.2, 1.4, 1.6, 1.8, 2.0 };

        /// <summary>
        /// Amount to skip backwards in milliseconds when using <see cref="PlayerEvent.SkipBack"/> control; defaults to <code>5000ms</code> (5 seconds).
        /// </summary>
        public const int SkipBackDuration = 5000;

        /// <summary>
        /// Amount to skip forward in milliseconds when using <see cref="PlayerEvent.SkipForward"/> control; defaults to <code>15000ms</code> (15 seconds).
        /// </summary>
        public const int SkipForwardDuration = 15000;

        /// <summary>
        /// Determines whether or not video controls are visible by default; defaults to <code>true</code>.
        /// </summary>
        public const bool ControlsVisible = true;
    }
}
