using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItemMarker row. A record, so rows read twice compare equal as grouping and
    /// dictionary keys.
    /// </summary>
    [Table("PlaylistItemMarker")]
    internal sealed record PlaylistItemMarkerDto
    {
        [PrimaryKey, AutoIncrement]
        public int PlaylistItemMarkerId { get; set; }
        public int PlaylistItemId { get; set; }
        public string Label { get; set; }
        public long StartTimeTicks { get; set; }
        public long DurationTicks { get; set; }
        public long EndTransitionDurationTicks { get; set; }
    }
}
