/*
 * SQLite row for a named publication attribute; SQLite assigns Id on insert.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [Table("PublicationAttribute")]
    internal class PublicationAttributeDto
    {
        [PrimaryKey][AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
