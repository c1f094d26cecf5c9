/*
 * Holds a year text's markup and language, serialized to JSON as "markup" and "language".
 */
using Newtonsoft.Json;
using Bradano.RenreRix.Services.DataTransfer.Language;


namespace Bradano.RenreRix.Services.YearText {
    public class YearText {
        private const string MarkupKey = "markup";
        private const string LanguageKey = "language";


        public YearText( string markup, LanguageDto language ) {
            Markup = markup;
            Language = language;
        }

        /// <summary>
        /// JsonProperty lets Json.NET use the private setters.
        /// </summary>
        [JsonProperty( MarkupKey )]
        public string Markup { get; private set; }

        [JsonProperty( LanguageKey )]
        public LanguageDto Language { get; private set; }
    }
}
