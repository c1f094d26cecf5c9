using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A TagMap row that places a playlist item in a playlist at Position.
    /// </summary>
    [Table("TagMap")]
    internal sealed class PlaylistTagMapDto
    {
        [PrimaryKey, AutoIncrement]
        public int TagMapId { get; set; }
        public int TagId { get; set; }
        public int PlaylistItemId { get; set; }
        public int Position { get; set; }
    }
}
