using Bradano.Meps.RenreRix.Userdata.Playlists;
using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A PlaylistItem row. Rows are equal when their ids are, so the edited copy of a row still
    /// matches the one it was read as.
    /// </summary>
    [Table("PlaylistItem")]
    internal sealed class PlaylistItemDto
    {
        [PrimaryKey, AutoIncrement]
        public int PlaylistItemId { get; set; }
        public string Label { get; set; }
        public long? StartTrimOffsetTicks { get; set; }
        public long? EndTrimOffsetTicks { get; set; }
        public Accuracy Accuracy { get; set; }
        public EndAction EndAction { get; set; }
        public string ThumbnailFilePath { get; set; }

        public override bool Equals(object obj) => obj is PlaylistItemDto other && PlaylistItemId == other.PlaylistItemId;

        public override int GetHashCode() => PlaylistItemId.GetHashCode();
    }
}
