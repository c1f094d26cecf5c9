/*
 * Holds the JSON fields describing one downloadable file: checksum, download URL and an optional
 * last-modified time, with strings defaulting to empty.
 */
using Newtonsoft.Json;
using System;

namespace Bradano.Meps.PubMedia.Metadata
{
    internal sealed class FileMetadata : IFileMetadata
    {
        [JsonProperty("checksum")]
        public string Checksum { get; set; } = string.Empty;

        [JsonProperty("url")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonProperty("modifiedDateTime")]
        public DateTimeOffset? ModifiedDateTime { get; set; }
    }
}
