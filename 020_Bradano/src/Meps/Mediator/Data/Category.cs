/*
 * Maps a catalog category both from JSON and into a Realm database. The properties marked Ignored
 * are views over the persisted ones, and MapTo stores those persisted properties under the public
 * names. Images read from JSON land in JsonImages, which is not persisted.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Realms;
using Bradano.Meps.Mediator.Data.Converters;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// A category of one language's catalog: its media keys and its subcategories, nested as in the JSON.
    /// </summary>
    [Preserve(AllMembers = true, Conditional = false)]
    internal sealed class Category : RealmObject, ICategory
    {
        /// <summary>
        /// This is parameterless so that Json.NET and Realm can create instances, and Preserve
        /// keeps the linker from removing it.
        /// </summary>
        [JsonConstructor]
        [Preserve]
        internal Category() { }

        [Ignored]
        public IImages Images => PersistedImages;

        [JsonProperty("key")]
        public string Key { get; internal set; }

        [Ignored]
        public ILanguage Language => PersistedLanguage;

        [JsonProperty("media")]
        public IList<string> Media { get; }

        [JsonProperty("name")]
        public string Name { get; internal set; }

        /// <summary>
        /// Builds a new list on each read, so adding or removing entries in the returned list does
        /// not change the stored subcategories.
        /// </summary>
        [Ignored]
        public IList<ICategory> Subcategories => PersistedSubcategories.Cast<ICategory>().ToList();

        [JsonProperty("type")]
        public string Type { get; internal set; }

        [JsonProperty("images")]
        [JsonConverter(typeof(ImagesConverter))]
        [Ignored]
        internal Images JsonImages { get; set; }

        [MapTo(nameof(Images))]
        internal RealmImages PersistedImages { get; set; }

        [MapTo(nameof(Language))]
        internal Language PersistedLanguage { get; set; }

        [JsonProperty("subcategories")]
        internal IList<Category> PersistedSubcategories { get; }
    }
}
