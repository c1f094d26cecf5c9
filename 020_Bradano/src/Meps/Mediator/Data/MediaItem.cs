/*
 * Represents one audio or video item that is parsed from JSON, through MediaItemConverter and
 * per-property converters, and stored in Realm under CompoundKey. Several members come in pairs.
 * Realm persists PersistedChecksums, PersistedImages and PersistedType, while the public
 * Checksums, Images and Type are ignored by Realm and derived from them on each read. JsonImages
 * holds the parsed Images form, which Realm does not store. Equality and hashing use only the key
 * parts, the checksum set and the media type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Realms;
using Bradano.Meps.Mediator.Data.Converters;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    [Preserve(AllMembers = true, Conditional = false)]
    [JsonConverter(typeof(MediaItemConverter))]
    internal sealed class MediaItem : RealmObject, IMediaItem
    {
        [JsonConstructor]
        [Preserve]
        internal MediaItem() { }

        /// <summary>
        /// PersistedChecksums has only a getter, so this constructor is the only place in this
        /// class that sets it.
        /// </summary>
        internal MediaItem(IList<string> checksums) => PersistedChecksums = checksums;

        /// <summary>
        /// Builds a new set on every read, so duplicates collapse and changes to the returned set
        /// do not reach the stored list.
        /// </summary>
        [Ignored]
        public ISet<string> Checksums
            => new HashSet<string>(PersistedChecksums);

        /// <summary>
        /// Realm primary key, starting empty. MediatorLanguageSymbol derives its value from this
        /// key.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        internal string CompoundKey { get; set; } = string.Empty;

        [JsonProperty("keyParts.docID")]
        [Preserve]
        public int? DocumentId { get; internal set; }

        [JsonProperty("duration")]
        [Preserve]
        public double Duration { get; internal set; }

        [JsonProperty("firstPublished")]
        [Preserve]
        public DateTimeOffset FirstPublished { get; internal set; }

        [Ignored]
        public IImages Images => PersistedImages;

        [JsonProperty("tags")]
        [JsonConverter(typeof(IsConventionReleaseConverter))]
        [Preserve]
        public bool IsConventionRelease { get; internal set; }

        [JsonProperty("keyParts.issueDate")]
        [Preserve]
        public int? IssueDate { get; internal set; }

        [JsonProperty("images")]
        [JsonConverter(typeof(ImagesConverter))]
        [Ignored]
        internal Images JsonImages { get; set; }

        [JsonProperty("languageAgnosticNaturalKey")]
        [Preserve]
        public string LanguageAgnosticNaturalKey { get; internal set; } = string.Empty;

        [JsonProperty("keyParts.languageCode")]
        [Preserve]
        public string LanguageSymbol { get; internal set; }

        /// <summary>
        /// Takes the text before the first hyphen of CompoundKey: "E-123" gives "E". A key with no
        /// hyphen, including the empty default, is returned whole.
        /// </summary>
        public string MediatorLanguageSymbol => CompoundKey.Split('-')[0];

        [JsonProperty("naturalKey")]
        [Preserve]
        public string NaturalKey { get; internal set; } = string.Empty;

        /// <summary>
        /// Filled from the JSON checksums array and stored by Realm under the name Checksums.
        /// </summary>
        [JsonProperty("checksums")]
        [JsonConverter(typeof(ListConverter<string>))]
        [MapTo(nameof(Checksums))]
        [Preserve]
        internal IList<string> PersistedChecksums { get; }

        [MapTo(nameof(Images))]
        [Preserve]
        internal RealmImages PersistedImages { get; set; }

        /// <summary>
        /// Stored in Realm under the same dotted name as the JSON property; Type parses it on every
        /// read.
        /// </summary>
        [JsonProperty("keyParts.formatCode")]
        [MapTo("keyParts.formatCode")]
        [Preserve]
        internal string PersistedType { get; set; } = string.Empty;

        [JsonProperty("primaryCategory")]
        [Preserve]
        public string PrimaryCategory { get; internal set; } = string.Empty;

        [JsonProperty("keyParts.pubSymbol")]
        [Preserve]
        public string PubSymbol { get; internal set; }

        [JsonProperty("title")]
        [Preserve]
        public string Title { get; internal set; } = string.Empty;

        [JsonProperty("keyParts.track")]
        [Preserve]
        public int? Track { get; internal set; }

        /// <summary>
        /// Reading this throws while PersistedType still holds its empty default, or any value
        /// other than AUDIO or VIDEO.
        /// </summary>
        [Ignored]
        public MediaType Type => FromString(PersistedType ?? string.Empty);

        /// <summary>
        /// Title, Duration, dates, categories and images are not compared. Checksums compare as
        /// sets, so order and duplicates do not matter. Because Type is read, this throws for an
        /// item with an empty or unknown format code.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is MediaItem item &&
                DocumentId == item.DocumentId &&
                LanguageSymbol == item.LanguageSymbol &&
                Track == item.Track &&
                PubSymbol == item.PubSymbol &&
                IssueDate == item.IssueDate &&
                Checksums.SetEquals(item.Checksums) &&
                Type == item.Type)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses only fields that Equals also compares, so equal items hash alike. PubSymbol counts
        /// only when DocumentId is null, and a missing part contributes a factor of 1.
        /// </summary>
        public override int GetHashCode()
            => Type.GetHashCode() * (LanguageSymbol?.GetHashCode() ?? 1) * (DocumentId?.GetHashCode() ?? PubSymbol?.GetHashCode() ?? 1);

        private static MediaType FromString(string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("Cannot convert a media type from a null or empty string");

            // Comparison ignores case, so "audio" and "Video" both convert, while "PDF" reaches
            // the ArgumentOutOfRangeException below.
            if (value.Equals("AUDIO", StringComparison.InvariantCultureIgnoreCase))
                return MediaType.Audio;
            if (value.Equals("VIDEO", StringComparison.InvariantCultureIgnoreCase))
                return MediaType.Video;

            throw new ArgumentOutOfRangeException($"Value {value} cannot be converted to a media type.");
        }
    }
}
