/*
 * Immutable result saying whether content for one language symbol is new, updated, already up to
 * date or not found. The private constructor means instances come only from the static factories,
 * and each factory decides which of Locator and Exception is set for its status.
 */
using System;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.Entity
{
    /// <summary>
    /// <param name="exception">Only set when no content is found</param>
    /// <param name="locator">Only set when new or update content is found</param>
    /// </summary>
    internal sealed class ContentAvailability : IContentAvailability
    {
        private ContentAvailability(string symbol, ContentAvailabilityStatus status, ILanguageDataLocator locator, Exception exception)
        {
            Symbol = symbol;
            ContentStatus = status;
            Locator = locator;
            Exception = exception;
        }

        public Exception Exception { get; }
        public ILanguageDataLocator Locator { get; }

        /// <summary>
        /// May be null when status is NotFound
        /// </summary>
        public string Symbol { get; }

        public ContentAvailabilityStatus ContentStatus { get; }

        // Factory

        internal static ContentAvailability NewContentFound(ILanguageDataLocator locator) => new ContentAvailability(locator.LanguageSymbol, ContentAvailabilityStatus.New, locator, null);

        /// <summary>
        /// Like the new-content factory, this takes Symbol from the locator's LanguageSymbol, so a
        /// null locator throws here instead of producing an entry with no symbol.
        /// </summary>
        internal static ContentAvailability UpdateFound(ILanguageDataLocator locator) => new ContentAvailability(locator.LanguageSymbol, ContentAvailabilityStatus.Update, locator, null);

        internal static ContentAvailability UpToDate(string languageSymbol) => new ContentAvailability(languageSymbol, ContentAvailabilityStatus.AlreadyUpToDate, null, null);

        /// <summary>
        /// This is the only factory that keeps an exception. It sets the status to NotFound and
        /// leaves Locator null.
        /// </summary>
        internal static ContentAvailability Failure(string languageSymbol, Exception exception) => new ContentAvailability(languageSymbol, ContentAvailabilityStatus.NotFound, null, exception);
    }
}
