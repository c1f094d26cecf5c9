/*
 * Shape of the remote catalog info JSON; FetchUpdates compares its Revision with the local
 * revision to decide what to download.
 */
using Newtonsoft.Json;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class CatalogInfo
    {
        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("revision")]
        public int Revision { get; set; }

        [JsonProperty("schema")]
        public int Schema { get; set; }
    }
}
