namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Represents media player events when using their transport controls.
    /// </summary>
    public enum PlayerEvent
    {
        /// <summary>
        /// The player began playback.
        /// </summary>
        Play,

        /// <summary>
        /// The player paused playback.
        /// </summary>
        Pause,

        /// <summary>
        /// The player skipped to a position backwards from where it was.
        /// </summary>
        SkipBack,

        /// <summary>
        /// The player skipped to a position forwards from where it was.
        /// </summary>
        SkipForward,

        /// <summary>
        /// The player skipped to the last known chapter position.
        /// </summary>
        Previous,

        /// <summary>
        /// The player skipped to the next known chapter position.
        /// </summary>
        Next,

        /// <summary>
        /// The player skipped to the previous playlist item for situations such as CarPlay.
        /// </summary>
        PreviousItem,

        /// <summary>
        /// The player skipped to the next playlist item for situations such as CarPlay.
        /// </summary>
        NextItem,

        /// <summary>
        /// The player was closed, i.e. the done button was pressed or the player was closed some other way.
        /// </summary>
        Close,

        /// <summary>
        /// Fullscreen toggle, if applicable.
        /// </summary>
        ToggleFullscreen,

        /// <summary>
        /// Controls visibility toggle, if applicable.
        /// </summary>
        ToggleControls,

        /// <summary>
        /// Reset controls to their default state.
        /// </summary>
        ResetControls,
    }
}
