namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// The type of the media item.
    /// </summary>
    public enum MediaType
    {
        Audio,
        
        /// <summary>
        /// Type distinguishes lookups by publication details.
        /// </summary>
        Video
    }
}
