/*
 * Plain JSON shape for catalog metadata; setters are internal, so other assemblies can read these
 * values but not assign them.
 */
using Newtonsoft.Json;

namespace Bradano.RenreRix.Services.DataTransfer.Catalog
{
    public class CatalogInfo
    {
        [JsonProperty("schema")]
        public int Schema { get; internal set; }

        [JsonProperty("revision")]
        public int Revision { get; internal set; }

        [JsonProperty("size")]
        public int Size { get; internal set; }

        [JsonProperty("created")]
        public string Created { get; internal set; }
    }
}
