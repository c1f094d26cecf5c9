/*
 * Pairs a language symbol with the path of its catalog file, read from JSON and exposed through
 * ILanguageDataLocator.
 */
using Newtonsoft.Json;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    internal sealed class LanguageDataLocator : ILanguageDataLocator
    {
        [JsonProperty("languageSymbol")]
        public string LanguageSymbol { get; set; }

        [JsonProperty("catalogFilePath")]
        public string CatalogFilePath { get; set; }
    }
}
