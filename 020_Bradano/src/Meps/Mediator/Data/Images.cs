using Newtonsoft.Json;
using Bradano.Meps.Mediator.Data.Converters;

namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// The image groups of a category or media item as the catalog JSON gives them, one per shape.
    /// </summary>
    internal sealed class Images
    {
        [JsonProperty("sqr")]
        [JsonConverter(typeof(ImageGroupConverter))]
        internal ImageGroup SqrImages { get; set; }

        [JsonProperty("cvr")]
        [JsonConverter(typeof(ImageGroupConverter))]
        internal ImageGroup CvrImages { get; set; }

        [JsonProperty("sqs")]
        [JsonConverter(typeof(ImageGroupConverter))]
        internal ImageGroup SqsImages { get; set; }

        [JsonProperty("lsr")]
        [JsonConverter(typeof(ImageGroupConverter))]
        internal ImageGroup LsrImages { get; set; }

        [JsonProperty("pnr")]
        [JsonConverter(typeof(ImageGroupConverter))]
        internal ImageGroup PnrImages { get; set; }
    }
}
