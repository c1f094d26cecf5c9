using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bradano.Meps.FilenameParsing
{
    /// <summary>
    /// Holds the filename regexes and the group numbers used to read them.
    /// </summary>
    internal static class Patterns
    {
        internal const string ArchiveFormat = nameof(ArchiveFormat);
        internal const string BibleTranslation = nameof(BibleTranslation);
        internal const string BibleBookNum = nameof(BibleBookNum);
        internal const string Edition = nameof(Edition);
        internal const string FileFormat = nameof(FileFormat);
        internal const string Format = nameof(Format);
        internal const string ImageSize = nameof(ImageSize);
        internal const string ImageType = nameof(ImageType);
        internal const string IssueDate = nameof(IssueDate);
        internal const string LangCode = nameof(LangCode);
        internal const string MepsDocumentId = nameof(MepsDocumentId);
        internal const string PubSymbol = nameof(PubSymbol);
        internal const string Resolution = nameof(Resolution);
        internal const string Specialty = nameof(Specialty);
        internal const string TrackNum = nameof(TrackNum);
        internal const string Variant = nameof(Variant);

        /// <summary>
        /// lang code may be a four-letter language group, all optional values are unsafe
        /// </summary>
        internal static readonly Regex DocPatterns = new Regex(""
                + @"^(\d{1,10})" // document ID
                + @"((?:_)([a-z]{1,4}))" // language code or group
                + @"((?:_)([a-z]{3}))?" // image type
                + @"((?:_)?(\d{1,3}))?" // image track number
                + @"((?:_)?(xs|sm|md|lg|xl))?" // image size
                + @"((?:_r)(\d{3,4})[p]?)?" // resolution
                + @"((?:_v-)([a-zA-Z]+))?" // variant
                + @"((?:\.)([a-z0-9]{1,9}))$", // file format
                RegexOptions.IgnoreCase);

        /// <summary>
        /// These are group numbers from DocPatterns. The outer optional wrappers take the even
        /// numbers, so the values sit at the odd numbers. They must be renumbered if a group is
        /// added or moved.
        /// </summary>
        internal static readonly Dictionary<string, int> DocPatternGroups = new Dictionary<string, int>()
        {
            {nameof(MepsDocumentId), 1},
            {nameof(LangCode), 3},
            {nameof(ImageType), 5},
            {nameof(TrackNum), 7},
            {nameof(ImageSize), 9},
            {nameof(Resolution), 11},
            {nameof(Variant), 13},
            {nameof(FileFormat), 15}
        };

        /// <summary>
        /// lang code may be a four-letter language group, all optional values are unsafe
        /// </summary>
        internal static readonly Regex PubPatterns = new Regex(""
                + @"^((([a-z0-9\-]{1,10})(?:_))?(\d{2})(?:_))?" // bible translation and book
                + @"([a-z0-9\-]{1,15})" // pub symbol
                + @"((?:_f-)([^_\.]+))?" // format
                + @"((?:_e-)([^_\.]+))?" // edition
                + @"((?:_s-)([^_\.]+))?" // specialty
                + @"((?:_)([a-z]{1,4}))" // language code or group
                + @"((?:_)(\d{6,8}))?" // issue date
                + @"((?:_)([a-z]{3}))?" // image type
                + @"((?:_)(\d{1,3}))?" // image track number
                + @"((?:_)?(xs|sm|md|lg|xl))?" // image size
                + @"((?:_r)(\d{3,4})[p]?)?" // resolution
                + @"((?:\.)([a-z0-9]{1,9}))" // file format
                + @"((?:\.)([a-z0-9]{1,4}))?$", // optional archive format
                RegexOptions.IgnoreCase);

        /// <summary>
        /// These are group numbers from PubPatterns and must match its parenthesis order exactly.
        /// </summary>
        internal static readonly Dictionary<string, int> PubPatternGroups = new Dictionary<string, int>()
        {
            {nameof(BibleTranslation), 3},
            {nameof(BibleBookNum), 4},
            {nameof(PubSymbol), 5},
            {nameof(Format), 7},
            {nameof(Edition), 9},
            {nameof(Specialty), 11},
            {nameof(LangCode), 13},
            {nameof(IssueDate), 15},
            {nameof(ImageType), 17},
            {nameof(TrackNum), 19},
            {nameof(ImageSize), 21},
            {nameof(Resolution), 23},
            {nameof(FileFormat), 25},
            {nameof(ArchiveFormat), 27}
        };

        /// <summary>
        /// publication symbols are never all numeric; no need to check for existence of string
        /// </summary>
        internal static readonly Regex IsPubBased = new Regex(@"^[a-z]", RegexOptions.IgnoreCase);

        /// <summary>
        /// Exactly four letters mark a language group rather than a language code, so shorter codes
        /// stay vernacular.
        /// </summary>
        internal static readonly Regex IsLanguageGroup = new Regex("^[a-z]{4}$", RegexOptions.IgnoreCase);
    }
}
