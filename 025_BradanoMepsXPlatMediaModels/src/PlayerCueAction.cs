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
        /// Pauses the video.
        /// </summary>
        Pause,
    }
}
