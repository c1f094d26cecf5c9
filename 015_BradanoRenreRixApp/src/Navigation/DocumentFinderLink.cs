/*
 * Immutable link to a document by id, with an optional paragraph range that may be null.
 */
namespace Bradano.RenreRix.App.Navigation
{
    public sealed class DocumentFinderLink
    {
        public DocumentFinderLink(
            int mepsDocumentId,
            LinkRange? paragraphRange)
        {
            MepsDocumentId = mepsDocumentId;
            ParagraphRange = paragraphRange;
        }

        public int MepsDocumentId { get; }

        public LinkRange? ParagraphRange { get; }
    }
}
