/*
 * One value in the remote delta index; NameFragment is appended to the base URL to download that
 * delta's zip.
 */
using Newtonsoft.Json;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class DeltaRevision
    {
        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("nameFragment")]
        public string NameFragment { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }
    }
}
