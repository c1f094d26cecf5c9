/*
 * Carries the parsed parameters of one finder link as an immutable value. Code in the assembly
 * builds instances only through the static Create methods. Each method sets Type, fills just the
 * fields that kind of link needs, and passes null for all the others through the single private
 * constructor. Equals compares every one of the thirteen properties, so two links match only when
 * kind, language, source and every identifier agree. GetHashCode mixes only a subset of them.
 */
using System;
using System.Collections.Generic;
using Bradano.Meps.FinderUriGenerator.Identifiers;

namespace Bradano.Meps.FinderUriGenerator.Data
{
    public class FinderLinkData
    {
        /// <summary>
        /// Private, so the factories decide which fields are non-null for each Type; the
        /// constructor itself checks nothing.
        /// </summary>
        private FinderLinkData(FinderLinkType type, string languageSymbol, FinderLinkSource? source,
            string pubSymbol, int? issueTagNumber, int? documentId, int? startParagraph, int? endParagraph,
            string lank, int? book, BibleLocation startBibleLocation, BibleLocation endBibleLocation, DateTime? date)
        {
            Type = type;
            LanguageSymbol = languageSymbol;
            Source = source;
            PubSymbol = pubSymbol;
            IssueTagNumber = issueTagNumber;
            DocumentId = documentId;
            StartParagraph = startParagraph;
            EndParagraph = endParagraph;
            LanguageAgnosticNaturalKey = lank;
            Book = book;
            StartBibleLocation = startBibleLocation;
            EndBibleLocation = endBibleLocation;
            Date = date;
        }

        public FinderLinkType Type { get; }
        public string LanguageSymbol { get; }
        public string PubSymbol { get; }
        public int? IssueTagNumber { get; }
        public int? DocumentId { get; }
        public int? StartParagraph { get; }
        public int? EndParagraph { get; }
        /// <summary>
        /// Set only by CreateMediaData, from its lank argument, and null for every other kind.
        /// </summary>
        public string LanguageAgnosticNaturalKey { get; }
        public int? Book { get; }
        public BibleLocation StartBibleLocation { get; }
        public BibleLocation EndBibleLocation { get; }
        public FinderLinkSource? Source { get; }
        public DateTime? Date { get; }

        public override bool Equals(object obj)
        {
            // Objects of other types and null both fail the pattern, so Equals(null) returns
            // false.
            if (!(obj is FinderLinkData other))
                return false;

            // Strings compare by value with ==, and nullable ints are equal when both are null or
            // both hold the same number. Date.Equals likewise treats two null dates as equal.
            return Type == other.Type &&
                   LanguageSymbol == other.LanguageSymbol &&
                   PubSymbol == other.PubSymbol &&
                   IssueTagNumber == other.IssueTagNumber &&
                   DocumentId == other.DocumentId &&
                   StartParagraph == other.StartParagraph &&
                   EndParagraph == other.EndParagraph &&
                   LanguageAgnosticNaturalKey == other.LanguageAgnosticNaturalKey &&
                   Book == other.Book &&
                   EqualityComparer<BibleLocation>.Default.Equals(StartBibleLocation, other.StartBibleLocation) &&
                   EqualityComparer<BibleLocation>.Default.Equals(EndBibleLocation, other.EndBibleLocation) &&
                   Source == other.Source &&
                   Date.Equals(other.Date);
        }

        /// <summary>
        /// Multiplies the hash codes of selected fields, and a null field contributes 1, leaving
        /// the product unchanged. For example, a media link has Source, Book, DocumentId,
        /// StartBibleLocation and Date all null, so it is hashed from Type, LanguageSymbol and the
        /// LANK alone.
        /// </summary>
        public override int GetHashCode()
        {
            return Type.GetHashCode()
                   * (Source?.GetHashCode() ?? 1)
                   * (LanguageSymbol?.GetHashCode() ?? 1)
                   * (Book?.GetHashCode() ?? 1)
                   * (DocumentId?.GetHashCode() ?? 1)
                   * (Book?.GetHashCode() ?? 1)
                   * (StartBibleLocation?.GetHashCode() ?? 1)
                   * (LanguageAgnosticNaturalKey?.GetHashCode() ?? 1)
                   *(Date?.GetHashCode() ?? 1);
        }

        /// <summary>
        /// startParagraph and endParagraph may each be null independently, and no ordering between
        /// them is checked here.
        /// </summary>
        internal static FinderLinkData CreateDocumentData(string languageSymbol, FinderLinkSource? source, int documentId,
            int? startParagraph, int? endParagraph)
            => new FinderLinkData(FinderLinkType.Document, languageSymbol, source, null, null, documentId, startParagraph, endParagraph, null, null, null, null, null);

        internal static FinderLinkData CreatePublicationData(string languageSymbol, FinderLinkSource? source, string pubSymbol, int? issue)
            => new FinderLinkData(FinderLinkType.Publication, languageSymbol, source, pubSymbol, issue, null, null, null, null, null, null, null, null);

        /// <summary>
        /// Identifies the Bible by publication symbol, while the overload below uses a document id
        /// instead. Both store the book number in Book.
        /// </summary>
        internal static FinderLinkData CreateBibleBookData(string languageSymbol, FinderLinkSource? source, string pubSymbol, int bookNumber)
            => new FinderLinkData(FinderLinkType.BibleBook, languageSymbol, source, pubSymbol, null, null, null, null, null, bookNumber, null, null, null);

        internal static FinderLinkData CreateBibleBookData(string languageSymbol, FinderLinkSource? source,
               int documentId, int bookNumber)
               => new FinderLinkData(FinderLinkType.BibleBook, languageSymbol, source, null, null, documentId, null, null, null, bookNumber, null, null, null);

        /// <summary>
        /// Chapter links keep both bounds as BibleLocation objects, and null bounds are passed
        /// through unchecked.
        /// </summary>
        internal static FinderLinkData CreateBibleChapterData(string languageSymbol, FinderLinkSource? source, string pubSymbol, BibleLocation start, BibleLocation end)
            => new FinderLinkData(FinderLinkType.BibleChapter, languageSymbol, source, pubSymbol, null, null, null, null, null, null, start, end, null);

        internal static FinderLinkData CreateBibleChapterData(string languageSymbol, FinderLinkSource? source,
            int documentId, BibleLocation start, BibleLocation end)
            => new FinderLinkData(FinderLinkType.BibleChapter, languageSymbol, source, null, null, documentId, null, null, null, null, start, end, null);

        internal static FinderLinkData CreateMediaData(string languageSymbol, string lank, FinderLinkSource? source)
            => new FinderLinkData(FinderLinkType.Media, languageSymbol, source, null, null, null, null, null, lank, null, null, null, null);

        /// <summary>
        /// Daily text and meeting page links differ only in Type, and both carry the date, language
        /// and source.
        /// </summary>
        internal static FinderLinkData CreateDailyTextData(DateTime date, string languageSymbol, FinderLinkSource? source)
            => new FinderLinkData(FinderLinkType.DailyText, languageSymbol, source, null, null, null, null, null, null, null, null, null, date);

        internal static FinderLinkData CreateMeetingPageData(DateTime date, string languageSymbol, FinderLinkSource? source)
            => new FinderLinkData(FinderLinkType.MeetingPage, languageSymbol, source, null, null, null, null, null, null, null, null, null, date);
    }
}
