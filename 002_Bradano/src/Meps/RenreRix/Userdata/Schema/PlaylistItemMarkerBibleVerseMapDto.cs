using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItemMarkerBibleVerseMap row: the verse a marker stands for. A record, for value
    /// equality in grouping keys.
    /// </summary>
    [Table("PlaylistItemMarkerBibleVerseMap")]
    internal sealed record PlaylistItemMarkerBibleVerseMapDto
    {
        public int PlaylistItemMarkerId { get; set; }
        public int VerseId { get; set; }
    }
}
