/*
 * Collects the query-string keys that a finder URI is assembled from, together with two integer
 * bounds used for an implicit Bible range.
 */
namespace Bradano.Meps.FinderUriGenerator
{
    internal static class FinderUriParameters
    {
        internal const string AppLanguage = "applanguage";
        internal const string WtLocale = "wtlocale";
        internal const string Book = "book";
        internal const string DocId = "docid";
        internal const string Pub = "pub";
        internal const string Bible = "bible";
        internal const string Issue = "issue";
        internal const string Lank = "lank";
        internal const string Item = "item";
        internal const string Chapter = "chapter";
        /// <summary>
        /// The key is the short form par, not the member name.
        /// </summary>
        internal const string Paragraphs = "par";
        internal const string SourceID = "srcid";
        internal const string SourceType = "srctype";
        internal const string Alias = "alias";
        internal const string Date = "date";
        /// <summary>
        /// Being const, 0 and 999 are copied into each call site at compile time.
        /// </summary>
        internal const int ImplicitBibleRangeStart = 0;
        internal const int ImplicitBibleRangeEnd = 999;
    }
}
