/*
 * Identifies a media file by seven parts and converts between that key and its underscore-joined
 * text form. Keys are made through Builder, whose defaults put -1 into language and track, and
 * compare by all seven parts.
 */
using System;

namespace Bradano.RenreRix.Meps.JWMedia
{
    /// <summary>
    /// Names a media file by language, key symbol, issue, document, Bible book, track and type; a
    /// missing language or track is -1, any other missing part 0. Written as
    /// "symbol_language_issue_document_book_track_type".
    /// </summary>
    public sealed class MediaKey : IEquatable<MediaKey>
    {
        /// <summary>
        /// A key counts as a songbook key when its KeySymbol equals one of these exactly.
        /// </summary>
        public static readonly string[] SongbookSymbols = { "sjj", "snnw", "sn" };

        private MediaKey(Builder builder)
        {
            MepsLanguage = builder.MepsLanguage;
            KeySymbol = builder.KeySymbol;
            IssueTagNumber = builder.IssueTagNumber;
            MepsDocumentId = builder.MepsDocumentId;
            BookNumber = builder.BookNumber;
            Track = builder.Track;
            MediaType = builder.MediaType;
        }

        public int MepsLanguage { get; }
        public string KeySymbol { get; }
        public int IssueTagNumber { get; }
        public int MepsDocumentId { get; }
        public int BookNumber { get; }
        public int Track { get; }
        public MediaType MediaType { get; }

        public bool IsSongbook() => Array.IndexOf(SongbookSymbols, KeySymbol) >= 0;

        public static bool TryParse(string text, out MediaKey key)
        {
            key = null;
            // Null text gives no parts and so fails the length check.
            var parts = text?.Split('_') ?? Array.Empty<string>();
            var n = parts.Length;
            // Fields are read from the end, so a symbol containing underscores still parses:
            // "a_b_3_0_0_0_2_Video" splits into 8 parts, the language is parts[2] = 3, the track
            // parts[6] = 2, and the symbol joins parts 0 to 1 back into "a_b".
            if (n < 7 || !int.TryParse(parts[n - 6], out var language) || !int.TryParse(parts[n - 5], out var issue)
                || !int.TryParse(parts[n - 4], out var document) || !int.TryParse(parts[n - 3], out var book)
                || !int.TryParse(parts[n - 2], out var track) || !Enum.TryParse<MediaType>(parts[n - 1], out var mediaType))
            {
                return false;
            }
            // An empty symbol becomes null, matching ToString, which writes a null symbol as
            // nothing before the first underscore.
            var keySymbol = string.Join("_", parts, 0, n - 6);
            key = new Builder
            {
                KeySymbol = keySymbol.Length == 0 ? null : keySymbol,
                MepsLanguage = language,
                IssueTagNumber = issue,
                MepsDocumentId = document,
                BookNumber = book,
                Track = track,
                MediaType = mediaType
            };
            return true;
        }

        public bool Equals(MediaKey other) =>
            other is { } && other.MepsLanguage == MepsLanguage && other.KeySymbol == KeySymbol && other.IssueTagNumber == IssueTagNumber
            && other.MepsDocumentId == MepsDocumentId && other.BookNumber == BookNumber && other.Track == Track && other.MediaType == MediaType;

        public override bool Equals(object obj) => Equals(obj as MediaKey);

        /// <summary>
        /// Hashes the same seven parts that Equals compares, so equal keys hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(MepsLanguage, KeySymbol, IssueTagNumber, MepsDocumentId, BookNumber, Track, MediaType);

        public override string ToString() => $"{KeySymbol}_{MepsLanguage}_{IssueTagNumber}_{MepsDocumentId}_{BookNumber}_{Track}_{MediaType}";

        public sealed class Builder
        {
            /// <summary>
            /// Unset language and track default to -1, the other numbers to 0, and MediaType to its
            /// default value.
            /// </summary>
            public int MepsLanguage { get; set; } = -1;
            public string KeySymbol { get; set; }
            public int IssueTagNumber { get; set; }
            public int MepsDocumentId { get; set; }
            public int BookNumber { get; set; }
            public int Track { get; set; } = -1;
            public MediaType MediaType { get; set; }

            public MediaKey Build() => new MediaKey(this);

            public override string ToString() => Build().ToString();

            /// <summary>
            /// A null builder converts to a null key rather than throwing.
            /// </summary>
            public static implicit operator MediaKey(Builder builder) => builder?.Build();
        }
    }
}
