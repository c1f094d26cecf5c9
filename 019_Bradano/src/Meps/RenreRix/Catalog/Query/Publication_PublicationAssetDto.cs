/*
 * Holds publication and publication-asset fields together in one flat object; unlike the table
 * classes beside it, it carries no table attribute.
 */
namespace Bradano.Meps.RenreRix.Catalog.Query
{
    internal class Publication_PublicationAssetDto
    {
        // General
        public string PublicationRootKeySymbol { get; set; }
        /// <summary>
        /// Numeric ids, counts and versions here are uint, while the table classes use int; unset
        /// numbers stay 0 and unset strings stay null.
        /// </summary>
        public uint MepsLanguageId { get; set; }
        public uint PublicationTypeId { get; set; }
        public uint IssueTagNumber { get; set; }

        // Titles
        public string Title { get; set; }
        public string IssueTitle { get; set; }
        public string ShortTitle { get; set; }
        public string CoverTitle { get; set; }
        public string UndatedTitle { get; set; }
        public string UndatedReferenceTitle { get; set; }

        // Symbols and identifiers
        public uint Year { get; set; }
        public string Symbol { get; set; }
        public string KeySymbol { get; set; }
        /// <summary>
        /// Reserved is false when not set.
        /// </summary>
        public bool Reserved { get; set; }

        // PublicationAsset info
        public uint PublicationAssetId { get; set; }
        public uint PublicationId { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// Size and ExpandedSize are independent uint values; nothing here checks one against the
        /// other.
        /// </summary>
        public uint Size { get; set; }
        public uint ExpandedSize { get; set; }

        public string MimeType { get; set; }

        // Schema and dates
        public uint SchemaVersion { get; set; }
        public uint MinPlatformVersion { get; set; }
        /// <summary>
        /// Dates are held as plain strings; this class does no parsing.
        /// </summary>
        public string CatalogedOn { get; set; }
        public string LastUpdated { get; set; }
        public string LastModified { get; set; }
        public string GenerallyAvailableDate { get; set; }
        public uint ConventionReleaseDayNumber { get; set; }
    }
}
