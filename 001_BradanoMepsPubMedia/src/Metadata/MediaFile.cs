/*
 * Maps one media file entry from JSON onto typed properties, renaming short service keys such as
 * booknum, docid and specialtyDescr. Missing numeric fields read as zero, missing booleans as
 * false and missing strings as empty.
 */
using Newtonsoft.Json;

namespace Bradano.Meps.PubMedia.Metadata
{
    internal sealed class MediaFile : IMediaFile
    {
        [JsonProperty("booknum")]
        public int BookNumber { get; set; }

        [JsonProperty("track")]
        public int Track { get; set; }

        [JsonProperty("subtitled")]
        public bool IsSubtitled { get; set; }

        [JsonProperty("pub")]
        public string PubSymbol { get; set; } = string.Empty;

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("mimetype")]
        public string MimeType { get; set; } = string.Empty;

        [JsonProperty("bitRate")]
        public double BitRate { get; set; }

        [JsonProperty("duration")]
        public double Duration { get; set; }

        [JsonProperty("filesize")]
        public long FileSize { get; set; }

        [JsonProperty("frameHeight")]
        public int FrameHeight { get; set; }

        [JsonProperty("frameRate")]
        public double FrameRate { get; set; }

        [JsonProperty("frameWidth")]
        public int FrameWidth { get; set; }

        /// <summary>
        /// Unlike the nullable DocumentId on the markers container, this is a plain int, so a
        /// missing docid reads as 0.
        /// </summary>
        [JsonProperty("docid")]
        public int MepsDocumentId { get; set; }

        [JsonProperty("hasTrack")]
        public bool HasTrack { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Markers has no default and stays null when the JSON omits it, so callers must check it.
        /// </summary>
        [JsonProperty("markers")]
        [JsonConverter(typeof(MetadataConverter<MarkersContainer>))]
        public IMarkersContainer Markers { get; set; }

        /// <summary>
        /// File starts as an empty FileMetadata, so it is non-null when the JSON has no file field.
        /// </summary>
        [JsonProperty("file")]
        [Newtonsoft.Json.JsonConverter(typeof(MetadataConverter<FileMetadata>))]
        public IFileMetadata File { get; set; } = new FileMetadata();

        [JsonProperty("specialtyDescr")]
        public string SpecialtyDescription { get; set; } = string.Empty;
    }
}
