/*
 * Holds the URIs of one image at five sizes, read from the JSON keys xs, sm, md, lg and xl. Images
 * reads each shape's group through ImageGroupConverter, and outside code sees it through
 * IImageGroup.
 */
using Newtonsoft.Json;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    internal sealed class ImageGroup : IImageGroup
    {
        [JsonProperty("xl")]
        public string ExtraLargeImageUri { get; set; }

        [JsonProperty("xs")]
        public string ExtraSmallImageUri { get; set; }

        [JsonProperty("lg")]
        public string LargeImageUri { get; set; }

        [JsonProperty("md")]
        public string MediumImageUri { get; set; }

        [JsonProperty("sm")]
        public string SmallImageUri { get; set; }
    }
}
