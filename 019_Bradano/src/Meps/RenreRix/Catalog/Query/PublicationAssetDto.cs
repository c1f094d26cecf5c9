/*
 * Maps one PublicationAsset row, which ties an asset to its publication and language with size,
 * signature, schema version, platform version and catalog dates.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    [SQLite.Table("PublicationAsset")]
    class PublicationAssetDto
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int PublicationId { get; set; }
        public int MepsLanguageId { get; set; }
        public string Signature { get; set; }
        public int Size { get; set; }
        public int ExpandedSize { get; set; }
        public string MimeType { get; set; }
        /// <summary>
        /// The catalog queries return only assets whose value is at most MaxPublicationSchema.
        /// </summary>
        public int SchemaVersion { get; set; }
        public int MinPlatformVersion { get; set; }
        /// <summary>
        /// These dates are held as text, and the queries compare them as strings against day
        /// stamps.
        /// </summary>
        public string CatalogedOn { get; set; }
        public string LastUpdated { get; set; }
        public string LastModified { get; set; }
        public string GenerallyAvailableDate { get; set; }
        public int ConventionReleaseDayNumber { get; set; }
    }
}
