using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Bradano.Meps.Jwpub.Manifest
{
    /// <summary>
    /// manifest.json of a publication file.
    /// </summary>
    public sealed class JwpubManifest
    {
        /// <summary>
        /// The file name of the publication, e.g. "nwt_E.jwpub".
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// When this version of the publication was made; a later timestamp is a newer version.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("mepsBuildNumber")]
        public int MepsBuildNumber { get; set; }

        [JsonProperty("publication")]
        public PublicationManifest Publication { get; set; }

        /// <summary>
        /// Dated issues share the key symbol of their undated publication.
        /// </summary>
        public string DeriveKeySymbol() => Publication.UndatedSymbol ?? Publication.Symbol;
    }

    public sealed class PublicationManifest
    {
        /// <summary>
        /// The file name of the publication's database inside the publication file.
        /// </summary>
        [JsonProperty("fileName")]
        public string Filename { get; set; }

        [JsonProperty("symbol")]
        public string Symbol { get; set; }

        [JsonProperty("undatedSymbol")]
        public string UndatedSymbol { get; set; }

        [JsonProperty("uniqueEnglishSymbol")]
        public string UniqueEnglishSymbol { get; set; }

        [JsonProperty("language")]
        public int Language { get; set; }

        [JsonProperty("issueId")]
        public int IssueId { get; set; }

        [JsonProperty("year")]
        public int Year { get; set; }

        [JsonProperty("publicationType")]
        public int PublicationType { get; set; }

        /// <summary>
        /// The first category is the publication's primary one.
        /// </summary>
        [JsonProperty("categories")]
        public List<string> Categories { get; set; } = new List<string>();

        [JsonProperty("attributes")]
        public List<string> Attributes { get; set; } = new List<string>();

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("shortTitle")]
        public string ShortTitle { get; set; }

        [JsonProperty("displayTitle")]
        public string DisplayTitle { get; set; }

        [JsonProperty("undatedReferenceTitle")]
        public string UndatedReferenceTitle { get; set; }

        [JsonProperty("issueProperties")]
        public IssueProperties IssueProperties { get; set; }

        [JsonProperty("bibleVersionForCitations")]
        public string BibleVersionForCitations { get; set; }

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("minPlatformVersion")]
        public int MinPlatformVersion { get; set; }

        [JsonProperty("images")]
        public List<Image> Images { get; set; } = new List<Image>();
    }

    public sealed class IssueProperties
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("coverTitle")]
        public string CoverTitle { get; set; }
    }

    public enum ImageType
    {
        /// <summary>
        /// Wide, more than twice as wide as high.
        /// </summary>
        Wpc,
        /// <summary>
        /// Wide, up to twice as wide as high.
        /// </summary>
        Wsc,
        /// <summary>
        /// Square or portrait.
        /// </summary>
        Sqr
    }

    /// <summary>
    /// An image of the publication, kept as a file beside its database.
    /// </summary>
    public sealed class Image
    {
        [JsonProperty("type"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ImageType Type { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }
    }
}
