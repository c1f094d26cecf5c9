/*
 * Maps one CuratedAsset row, which gives a publication asset's list type and its sort position in
 * that list.
 */
namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [SQLite.Table("CuratedAsset")]
    class CuratedAsset
    {
        public int ListType { get; set; }
        public int SortOrder { get; set; }
        public int PublicationAssetId { get; set; }
    }
}
