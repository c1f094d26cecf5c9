/*
 * SQLite row for a publication root key; Year is nullable, so a missing year reads as null.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [Table("PublicationRootKey")]
    internal class PublicationRootKeyDto
    {
        [PrimaryKey][AutoIncrement]
        public int Id { get; set; }

        public string Symbol { get; set; }
        public int? Year { get; set; }
        public int Language { get; set; }
    }
}
