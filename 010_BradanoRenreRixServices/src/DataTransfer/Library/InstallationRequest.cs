/*
 * Describes one item to install: a key, a type and a download URI, optionally with audio or video
 * metadata, all serializable to JSON.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Validation;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Services.DataTransfer.Library
{
    public sealed class InstallationRequest
    {
        public const ulong DiskSpaceThreshold = 100000000UL;

        /// <summary>
        /// The chained key check runs first, so an empty key throws ArgumentException before a null
        /// URI throws ArgumentNullException.
        /// </summary>
        public InstallationRequest(string itemKey, InstallationItem itemType, Uri remoteUri) : this(itemKey, itemType)
        {
            RemoteUri = remoteUri ?? throw new ArgumentNullException(nameof(remoteUri));
        }

        /// <summary>
        /// Leaves every property at its default; the JsonProperty attributes let Json.NET set the
        /// private setters when a request is read back.
        /// </summary>
        public InstallationRequest()
        {
        }

        /// <summary>
        /// The type is always Media. The URI comes from DownloadUrl, and new Uri throws if that is
        /// null or malformed. Metadata that is neither audio nor video leaves both metadata
        /// properties null.
        /// </summary>
        public InstallationRequest(string itemKey, IMediaMetadata mediaMetadata) : this(itemKey, InstallationItem.Media, new Uri(mediaMetadata.DownloadUrl))
        {
            if (mediaMetadata is AudioMetadata audioMetadata)
            {
                AudioMetadata = audioMetadata;
            }
            else if (mediaMetadata is VideoMetadata videoMetadata)
            {
                VideoMetadata = videoMetadata;
            }
        }

        public InstallationRequest(string itemKey, InstallationItem itemType)
        {
            if (string.IsNullOrEmpty(itemKey))
            {
                throw new ArgumentException(nameof(itemKey));
            }

            ItemKey = itemKey;
            ItemType = itemType;
        }

        [JsonProperty("itemKey")]
        public string ItemKey { get; private set; }

        [JsonProperty("itemType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public InstallationItem ItemType { get; private set; }

        [JsonProperty("remoteUri")]
        public Uri RemoteUri { get; private set; }

        [JsonProperty("audioMetadata")]
        public AudioMetadata AudioMetadata { get; private set; }

        [JsonProperty("videoMetadata")]
        public VideoMetadata VideoMetadata { get; private set; }
    }
}
