namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Determines what action to perform when a cue has triggered.
    /// </summary>
    public enum PlayerCueAction
    {
        /// <summary>
        /// Takes no action.
        /// </summary>
        None,

        /// <summary>
        /// Plays on past the cue (the page's spelling of <see cref="None"/>).
        /// </summary>
        PlayOnCue = None,

        /// <summary>
        /// Pauses the video.
        /// </summary>
        Pause,

        /// <summary>
        /// Pauses the video (the page's spelling of <see cref="Pause"/>).
        /// </summary>
        PauseOnCue = Pause,
    }
}
