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
        Clicked,

        /// <summary>
        /// The page's name for the same event: a click toggles the page's UI.
        /// </summary>
        UiVisibilityChanged = Clicked,
    }
}
