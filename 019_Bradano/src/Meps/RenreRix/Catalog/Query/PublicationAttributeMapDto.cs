/*
 * SQLite row joining a publication to one of its attributes by id.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [Table("PublicationAttributeMap")]
    internal class PublicationAttributeMapDto
    {
        public int PublicationId { get; set; }
        public int PublicationAttributeId { get; set; }
    }
}
