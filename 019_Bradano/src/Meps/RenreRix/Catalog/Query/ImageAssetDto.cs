/*
 * Maps the ImageAsset columns that GetImages selects; sqlite-net fills the properties by matching
 * column names.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [SQLite.Table("ImageAsset")]
    class ImageAssetDto
    {
        /// <summary>
        /// Marks Id as the table's auto-incrementing primary key for sqlite-net.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string NameFragment { get; set; }
        public string MimeType { get; set; }
        public int Size { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
