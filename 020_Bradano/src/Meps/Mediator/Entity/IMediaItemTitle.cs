namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// Specifies common data for a media item title.
    /// </summary>
    public interface IMediaItemTitle
    {
        /// <summary>
        /// Language in which the title is written.
        /// </summary>
        string LanguageSymbol { get; }
        
        string Title { get; }
    }
}
