/*
 * Exception reporting a language symbol absent from the remote store's language list; the symbol
 * stays readable through LanguageSymbol.
 */
using System;

namespace Bradano.Meps.Mediator
{
    public sealed class LanguageNotAvailableException : Exception
    {
        public LanguageNotAvailableException(string languageSymbol) : base($"Language {languageSymbol} not found in remote store.")
        {
            LanguageSymbol = languageSymbol;
        }
        public string LanguageSymbol { get; }
    }
}
