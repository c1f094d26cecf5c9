namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Provides playback state.
    /// </summary>
    public enum PlaybackState
    {
        /// <summary>
        /// Playback is inactive.
        /// </summary>
        Inactive,

        /// <summary>
        /// Playback is active.
        /// </summary>
        Playing,

        /// <summary>
        /// Playback is paused.
        /// </summary>
        Paused,

        /// <summary>
        /// Playback has ended.
        /// </summary>
        Completed,

        /// <summary>
        /// Playback has ended (the page view model's spelling).
        /// </summary>
        END = Completed,
    }
}
