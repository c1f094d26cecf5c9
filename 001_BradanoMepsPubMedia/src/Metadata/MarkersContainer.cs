/*
 * Holds the markers attached to a media file, together with the document, language, Bible book and
 * chapter they belong to.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Bradano.Meps.PubMedia.Metadata
{
    internal sealed class MarkersContainer : IMarkersContainer
    {
        /// <summary>
        /// Has no default, so it stays null when the JSON has no introduction field.
        /// </summary>
        [JsonProperty("introduction")]
        [JsonConverter(typeof(MetadataConverter<Marker>))]
        public IMarker Introduction { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; } = string.Empty;

        [JsonProperty("documentId")]
        public int? DocumentId { get; set; }

        [JsonProperty("mepsLanguageSpoken")]
        public string MepsLanguageSpoken { get; set; } = string.Empty;

        [JsonProperty("mepsLanguageWritten")]
        public string MepsLanguageWritten { get; set; } = string.Empty;

        [JsonProperty("bibleBookNumber")]
        public int? BibleBookNumber { get; set; }

        [JsonProperty("bibleBookChapter")]
        public int? BibleBookChapter { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// MarkersConverter builds this list, dropping non-object entries and ones that fail to
        /// deserialize; the empty default remains when the field is absent.
        /// </summary>
        [JsonProperty("markers")]
        [JsonConverter(typeof(MarkersConverter))]
        public IReadOnlyList<IMarker> Markers { get; set; } = new List<IMarker>();
    }
}
