/*
 * A language record stored in a Realm database with its symbol as the primary key, and read from
 * JSON through the internal constructor. Its setters are internal, so outside code only reads it
 * through ILanguage.
 */
using Newtonsoft.Json;
using Realms;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// Preserve keeps every member of the type when the linker trims the app, because Realm and the
    /// JSON reader reach them by reflection.
    /// </summary>
    [Preserve(AllMembers = true, Conditional = false)]
    internal sealed class Language : RealmObject, ILanguage
    {
        [JsonConstructor]
        [Preserve]
        internal Language() { }

        [PrimaryKey]
        [JsonProperty("symbol")]
        public string Symbol { get; internal set; }

        /// <summary>
        /// The ETag of the downloaded catalog, sent back as If-None-Match.
        /// </summary>
        internal string ETag { get; set; }

        [JsonProperty("isLanguagePair")]
        public bool IsLanguagePair { get; internal set; }

        [JsonProperty("isRtl")]
        public bool IsRtl { get; internal set; }

        [JsonProperty("isSignLanguage")]
        public bool IsSignLanguage { get; internal set; }

        [JsonProperty("locale")]
        public string Locale { get; internal set; }

        [JsonProperty("name")]
        public string Name { get; internal set; }

        [JsonProperty("vernacular")]
        public string Vernacular { get; internal set; }
    }
}
