/*
 * Builds a read-only view of one Document row, copying each column once in the constructor, and
 * makes two instances equal when their DocumentId matches, whatever their other fields hold.
 */
using Bradano.Meps.Jwpub.Database;

namespace Bradano.Meps.Jwpub.Entity
{
    public sealed class Document
    {
        internal Document(Row row)
        {
            DocumentId = row.Int("DocumentId");
            MepsDocumentId = new MepsDocumentId(row.Int("MepsDocumentId"));
            MepsLanguageIndex = new MepsLanguageIndex(row.Int("MepsLanguageIndex"));
            // Class is cast straight from the stored integer, so a number with no named member
            // still gives a value.
            Class = (DocumentClassification)row.Int("Class");
            Title = row.Text("Title");
            TocTitle = row.Text("TocTitle");
            ContextTitle = row.Text("ContextTitle");
            FeatureTitle = row.Text("FeatureTitle");
        }

        /// <summary>
        /// The document's id inside its publication.
        /// </summary>
        public int DocumentId { get; }
        public MepsDocumentId MepsDocumentId { get; }
        public MepsLanguageIndex MepsLanguageIndex { get; }
        public DocumentClassification Class { get; }
        public string Title { get; }
        public string TocTitle { get; }
        public string ContextTitle { get; }
        public string FeatureTitle { get; }

        /// <summary>
        /// Equality and hash both use DocumentId only, so documents read by separate queries match
        /// as dictionary keys.
        /// </summary>
        public override bool Equals(object obj) => obj is Document other && other.DocumentId == DocumentId;
        public override int GetHashCode() => DocumentId;
    }
}
