using SQLite;

namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    /// <summary>
    /// An IndependentMedia row: an imported file or thumbnail stored under FilePath in the user
    /// data folder.
    /// </summary>
    [Table("IndependentMedia")]
    internal sealed class IndependentMediaDto
    {
        [PrimaryKey, AutoIncrement]
        public int IndependentMediaId { get; set; }
        public string OriginalFilename { get; set; }
        public string FilePath { get; set; }
        public string MimeType { get; set; }
        public string Hash { get; set; }
    }
}
