using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItemLocationMap row tying an item to the location it plays.
    /// </summary>
    [Table("PlaylistItemLocationMap")]
    internal sealed class PlaylistItemLocationMapDto
    {
        public int PlaylistItemId { get; set; }
        public int LocationId { get; set; }
        public MepsMajorMultimediaType MajorMultimediaType { get; set; }
        public long? BaseDurationTicks { get; set; }
    }
}
