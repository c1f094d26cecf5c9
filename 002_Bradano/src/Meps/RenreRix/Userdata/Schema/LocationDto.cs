using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// A Location row; which columns are set depends on Type (see the table's CHECKs).
    /// </summary>
    [Table("Location")]
    internal sealed class LocationDto
    {
        [PrimaryKey, AutoIncrement]
        public int LocationId { get; set; }
        public uint? BookNumber { get; set; }
        public uint? ChapterNumber { get; set; }
        public uint? DocumentId { get; set; }
        public uint? Track { get; set; }
        public uint IssueTagNumber { get; set; }
        public string KeySymbol { get; set; }
        public uint? MepsLanguage { get; set; }
        public LocationType Type { get; set; }
        public string Title { get; set; }
    }
}
