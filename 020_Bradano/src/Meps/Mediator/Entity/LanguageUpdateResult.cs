/*
 * Immutable record of how the update of one language ended: already up to date, succeeded, or
 * failed. The private constructor forces use of the three factories, and each one fixes the Result
 * value for its case.
 */
using System;

namespace Bradano.Meps.Mediator.Entity
{
    internal sealed class LanguageUpdateResult : ILanguageUpdateResult
    {
        private LanguageUpdateResult(string languageSymbol, UpdateResult result, Exception exception)
        {
            LanguageSymbol = languageSymbol;
            Result = result;
            Exception = exception;
        }

        public string LanguageSymbol { get; }
        public UpdateResult Result { get; }

        /// <summary>
        /// Only set when <see cref="UpdateResult"/> == <see cref="UpdateResult.Failed"/>.
        /// </summary>
        public Exception Exception { get; }

        // Factory

        internal static LanguageUpdateResult UpToDate(string languageSymbol) => new LanguageUpdateResult(languageSymbol, UpdateResult.AlreadyUpToDate, null);

        internal static LanguageUpdateResult Success(string languageSymbol) => new LanguageUpdateResult(languageSymbol, UpdateResult.Succeeded, null);

        /// <summary>
        /// Only this factory passes an exception, so Exception is null for both non-failure
        /// outcomes.
        /// </summary>
        internal static LanguageUpdateResult Failure(string languageSymbol, Exception exception) => new LanguageUpdateResult(languageSymbol, UpdateResult.Failed, exception);
    }
}
