namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// Describes common information needed to retrieve language data from the Media Mediator.
    /// </summary>
    public interface ILanguageDataLocator
    {   
        /// <summary>
        /// The language symbol of the requested data.
        /// </summary>
        string LanguageSymbol { get; }
        
        /// <summary>
        /// The catalog file path of the requested data.
        /// </summary>
        string CatalogFilePath { get; }
    }
}
