/*
 * Holds what names an audio or video item: a language, an optional document id, key symbol and
 * issue tag, a track and a media type. Instances come only from the nested Builder, whose implicit
 * conversion calls the private constructor, and they compare by every field.
 */
using Validation;

namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    public sealed class MediaIdentifier
    {
        private MediaIdentifier(string languageSymbol, string keySymbol, int? documentId, int? issueTagNumber, int? track, MediaType mediaType)
        {
            // Only the language is checked; the document id, key symbol, issue tag and track may
            // all be null.
            Requires.NotNullOrWhiteSpace(languageSymbol, nameof(languageSymbol));

            this.DocumentId = documentId;
            this.LanguageSymbol = languageSymbol;
            this.MediaType = mediaType;
            this.KeySymbol = keySymbol;
            this.IssueTagNumber = issueTagNumber;
            this.Track = track;
        }

        public int? DocumentId { get; }

        public string LanguageSymbol { get; }

        public MediaType MediaType { get; }

        public string KeySymbol { get; }

        public int? IssueTagNumber { get; }

        public int? Track { get; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is MediaIdentifier target))
            {
                return false;
            }

            return this.DocumentId == target.DocumentId
                   && this.LanguageSymbol == target.LanguageSymbol
                   && this.MediaType == target.MediaType
                   && this.KeySymbol == target.KeySymbol
                   && this.IssueTagNumber == target.IssueTagNumber
                   && this.Track == target.Track;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            int partialResult;
            // With a document id the hash ignores the key symbol and issue tag. Otherwise a null
            // key symbol counts as 1 and the issue tag is mixed in as (key hash * 19) xor issue.
            // Track and media type never enter the hash, which stays consistent with Equals.
            if (this.DocumentId.HasValue)
            {
                partialResult = this.DocumentId.GetHashCode();
            }
            else
            {
                partialResult = this.KeySymbol?.GetHashCode() ?? 1;

                if (this.IssueTagNumber.HasValue)
                {
                    partialResult = (partialResult * 19) ^ this.IssueTagNumber.Value;
                }
            }

            return partialResult * this.LanguageSymbol.GetHashCode();
        }

        public sealed class Builder
        {
            /// <summary>
            /// A builder whose language is never set fails the constructor's check at conversion,
            /// not while it is being filled in.
            /// </summary>
            public string LanguageSymbol { get; set; } = "";

            public MediaType MediaType { get; set; }

            public int? DocumentId { get; set; }

            public string KeySymbol { get; set; }

            public int? IssueTagNumber { get; set; }

            public int? Track { get; set; }

            /// <summary>
            /// Each conversion builds a new identifier from the builder's current values, and a
            /// null builder throws NullReferenceException here.
            /// </summary>
            public static implicit operator MediaIdentifier(Builder builder)
            {
                return new MediaIdentifier(builder.LanguageSymbol,
                                           builder.KeySymbol,
                                           builder.DocumentId,
                                           builder.IssueTagNumber,
                                           builder.Track,
                                           builder.MediaType);
            }
        }
    }
}
