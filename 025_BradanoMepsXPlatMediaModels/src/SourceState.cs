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
        /// The source is being loaded.
        /// </summary>
        Loading,

        /// <summary>
        /// The source has been loaded.
        /// </summary>
        Loaded,

        /// <summary>
        /// The source has been loaded and is ready to play or show (the page and viewer spelling).
        /// </summary>
        Ready = Loaded,

        /// <summary>
        /// The source has been loaded and the trimmer set up for it (the trimmer's spelling).
        /// </summary>
        Prepared = Loaded,

        /// <summary>
        /// The source has failed to load.
        /// </summary>
        Error,

        /// <summary>
        /// The source is being reloaded.
        /// </summary>
        Reloading,

        /// <summary>
        /// The source is being played.
        /// </summary>
        Playing,

        /// <summary>
        /// The source's state is no longer valid, as when a new source replaces it.
        /// </summary>
        Invalid,
    }
}
