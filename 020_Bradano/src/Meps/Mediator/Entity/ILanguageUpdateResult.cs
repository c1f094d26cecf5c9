using System;

namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// Describes the result of a language update operation.
    /// </summary>
    public interface ILanguageUpdateResult
    {
        /// <summary>
        /// Optional exception details related to updating data.
        /// </summary>
        Exception? Exception { get; }
        
        /// <summary>
        /// The symbol used to locate the requested data.
        /// </summary>
        string LanguageSymbol { get; }

        /// <summary>
        /// Update result.
        /// </summary>
        UpdateResult Result { get; }
    }
}
