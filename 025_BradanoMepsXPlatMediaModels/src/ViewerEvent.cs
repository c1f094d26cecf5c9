namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Represents media player events when using their gesture interactions.
    /// </summary>
    public enum ViewerEvent
    {
        /// <summary>
        /// Controls visibility toggle, if applicable.
        /// </summary>
        ToggleControls,
    }
}
