namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// Describes the result of a language update operation.
    /// <see cref="ILanguageUpdateResult"/>
    /// </summary>
    public enum UpdateResult
    {
        /// <summary>
        /// Successfully updated language data.
        /// </summary>
        Succeeded,
        
        /// <summary>
        /// Local language data is already up-to-date with the latest version of the requested data.
        /// </summary>
        AlreadyUpToDate,
        
        /// <summary>
        /// Failed to update language data.
        /// </summary>
        Failed
    }
}
