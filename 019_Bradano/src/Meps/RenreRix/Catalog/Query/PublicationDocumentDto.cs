/*
 * SQLite row joining a document id to a publication id.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [Table("PublicationDocument")]
    internal class PublicationDocumentDto
    {
        public int DocumentId { get; set; }
        public int PublicationId { get; set; }
    }
}
