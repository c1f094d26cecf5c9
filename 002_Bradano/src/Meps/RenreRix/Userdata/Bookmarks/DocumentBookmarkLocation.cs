/*
 * Holds a document bookmark position: document id plus optional paragraph.
 */
namespace Bradano.Meps.RenreRix.Userdata.Bookmarks
{
    public sealed class DocumentBookmarkLocation
    {
        public uint MepsDocumentId { get; }
        public uint? ParagraphId { get; }
    }
}
