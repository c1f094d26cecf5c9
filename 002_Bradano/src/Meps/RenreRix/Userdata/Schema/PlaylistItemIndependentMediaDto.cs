using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItemIndependentMediaMap row tying an item to the imported file it plays.
    /// </summary>
    [Table("PlaylistItemIndependentMediaMap")]
    internal sealed class PlaylistItemIndependentMediaDto
    {
        public int PlaylistItemId { get; set; }
        public int IndependentMediaId { get; set; }
        public long DurationTicks { get; set; }
    }
}
