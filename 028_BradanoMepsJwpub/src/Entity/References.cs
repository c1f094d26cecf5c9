/*
 * Turns rows of the reference tables into read-only objects: an extract quoting another
 * publication's document together with that source publication, a link inside the same
 * publication, and a Bible citation as a pair of verse ids. Paragraph bounds and SortPosition are
 * nullable because their columns may be empty. SortPosition is read from whatever column the query
 * names so, which lets a query supply it through an alias.
 */
using Bradano.Meps.Jwpub.Database;

namespace Bradano.Meps.Jwpub.Entity
{
    /// <summary>
    /// A quotation of paragraphs of a document of another publication.
    /// </summary>
    public sealed class Extract
    {
        internal Extract(Row row)
        {
            ExtractId = row.Int("ExtractId");
            Caption = row.Text("Caption");
            RefMepsDocumentId = new MepsDocumentId(row.Int("RefMepsDocumentId"));
            // Both bounds stay null when the row leaves them empty; nothing here checks that begin
            // comes before end.
            RefBeginParagraphOrdinal = row.IntOrNull("RefBeginParagraphOrdinal");
            RefEndParagraphOrdinal = row.IntOrNull("RefEndParagraphOrdinal");
            SortPosition = row.IntOrNull("SortPosition");
        }

        /// <summary>
        /// Kept internal: it is the row key used to query the extract's multimedia and source
        /// publication, not part of the public surface.
        /// </summary>
        internal int ExtractId { get; }
        public string Caption { get; }
        public MepsDocumentId RefMepsDocumentId { get; }
        public int? RefBeginParagraphOrdinal { get; }
        public int? RefEndParagraphOrdinal { get; }
        public int? SortPosition { get; }
    }

    public sealed class RefPublication
    {
        internal RefPublication(Row row)
        {
            Symbol = row.Text("Symbol");
            UndatedSymbol = row.Text("UndatedSymbol");
            MepsLanguageIndex = new MepsLanguageIndex(row.Int("MepsLanguageIndex"));
            IssueTagNumber = row.Int("IssueTagNumber");
            PublicationType = row.Text("PublicationType");
            BibleVersionForCitations = row.Text("BibleVersionForCitations");
        }

        public string Symbol { get; }
        public string UndatedSymbol { get; }
        public MepsLanguageIndex MepsLanguageIndex { get; }
        public int IssueTagNumber { get; }
        public string PublicationType { get; }
        public string BibleVersionForCitations { get; }
    }

    /// <summary>
    /// A link to paragraphs of a document of the same publication.
    /// </summary>
    public sealed class InternalLink
    {
        internal InternalLink(Row row)
        {
            Caption = row.Text("Caption");
            MepsDocumentId = new MepsDocumentId(row.Int("MepsDocumentId"));
            BeginParagraphOrdinal = row.IntOrNull("BeginParagraphOrdinal");
            EndParagraphOrdinal = row.IntOrNull("EndParagraphOrdinal");
            SortPosition = row.IntOrNull("SortPosition");
        }

        public string Caption { get; }
        public MepsDocumentId MepsDocumentId { get; }
        public int? BeginParagraphOrdinal { get; }
        public int? EndParagraphOrdinal { get; }
        public int? SortPosition { get; }
    }

    public sealed class BibleCitation
    {
        internal BibleCitation(Row row)
        {
            // Unlike the paragraph bounds, both verse ids are read as plain ints, not nullable
            // ones.
            FirstBibleVerseId = new BibleVerseId(row.Int("FirstBibleVerseId"));
            LastBibleVerseId = new BibleVerseId(row.Int("LastBibleVerseId"));
            SortPosition = row.IntOrNull("SortPosition");
        }

        public BibleVerseId FirstBibleVerseId { get; }
        public BibleVerseId LastBibleVerseId { get; }
        public int? SortPosition { get; }
    }
}
