/*
 * Maps one AvailableBibleBook row, which pairs a publication id with a book number.
 */
namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [SQLite.Table("AvailableBibleBook")]
    class AvailableBibleBookDto
    {
        public int PublicationId { get; set; }
        public int Book { get; set; }
    }
}
