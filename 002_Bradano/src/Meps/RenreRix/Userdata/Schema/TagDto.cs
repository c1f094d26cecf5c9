using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A Tag row; a playlist is a tag of type 2.
    /// </summary>
    [Table("Tag")]
    internal sealed class TagDto
    {
        [PrimaryKey, AutoIncrement]
        public int TagId { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
    }
}
