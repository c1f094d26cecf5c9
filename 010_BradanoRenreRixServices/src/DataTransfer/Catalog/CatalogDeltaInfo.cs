/*
 * Holds a table of catalog delta revisions, either parsed from a JSON object whose property names
 * are integer keys or created empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Validation;

namespace Bradano.RenreRix.Services.DataTransfer.Catalog
{
    public class CatalogDeltaInfo
    {
        /// <summary>
        /// Null or empty json throws before parsing, and a property name that is not an integer
        /// makes deserialization fail.
        /// </summary>
        internal CatalogDeltaInfo(string json)
        {
            Requires.NotNullOrEmpty(json, nameof(json));
            DeltaRevisions = JsonConvert.DeserializeObject<Dictionary<int, DeltaRevision>>(json);
        }

        internal CatalogDeltaInfo()
        {
            DeltaRevisions = new Dictionary<int, DeltaRevision>();
        }

        internal Dictionary<int, DeltaRevision> DeltaRevisions { get; set; }

        /// <summary>
        /// One table entry, with each property mapped to the JSON key in its attribute.
        /// </summary>
        internal class DeltaRevision
        {
            [JsonProperty("created")]
            public string Created { get; set; }

            [JsonProperty("nameFragment")]
            public string NameFragment { get; set; }

            [JsonProperty("signature")]
            public string Signature { get; set; }

            [JsonProperty("size")]
            public int Size { get; set; }
        }
    }
}
