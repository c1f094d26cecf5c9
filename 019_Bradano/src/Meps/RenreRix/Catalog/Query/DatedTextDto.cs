/*
 * Maps one DatedText row, which gives a publication's class and a Start–End range. The range is
 * stored as text and compared by the queries as date strings.
 */
namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [SQLite.Table("DatedText")]
    class DatedTextDto
    {
        public int PublicationId { get; set; }
        public int Class { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
    }
}
