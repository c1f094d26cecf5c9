/*
 * SQLite row linking a publication asset to an image asset by their ids.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [Table("PublicationAssetImageMap")]
    internal class PublicationAssetImageMapDto
    {
        public int PublicationAssetId { get; set; }
        public int ImageAssetId { get; set; }
    }
}
