using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItemMarkerParagraphMap row: one paragraph a marker covers. A record, for value
    /// equality in grouping keys.
    /// </summary>
    [Table("PlaylistItemMarkerParagraphMap")]
    internal sealed record PlaylistItemMarkerParagraphMapDto
    {
        public int PlaylistItemMarkerId { get; set; }
        public int MepsDocumentId { get; set; }
        public int ParagraphIndex { get; set; }
        public int MarkerIndexWithinParagraph { get; set; }
    }
}
