namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Provides source state information.
    /// </summary>
    public enum SourceState
    {
        /// <summary>
        /// The source has not yet been loaded.
        /// </summary>
        NotLoaded,

        /// <summary>
        /// The source has been loaded.
        /// </summary>
        Loaded,

        /// <summary>
        /// The source has failed to load.
        /// </summary>
        Failed,

        /// <summary>
        /// The source has been reloaded.
        /// </summary>
        Reload,
    }
}
