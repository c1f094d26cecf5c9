/*
 * Maps the Publication table, whose columns the provider's shared publication query selects by
 * name and joins to its assets and root key.
 */
namespace Bradano.Meps.RenreRix.Catalog.Query
{
    /// <summary>
    /// KeySymbol is shared across languages. Reserved values above 1 are hidden from most lookups.
    /// </summary>
    [SQLite.Table("Publication")]
    class PublicationDto
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Joined to PublicationRootKey, whose Symbol is returned as PublicationRootKeySymbol.
        /// </summary>
        public int PublicationRootKeyId { get; set; }
        public int MepsLanguageId { get; set; }
        public int PublicationTypeId { get; set; }
        /// <summary>
        /// Lookups store and match a missing issue as 0.
        /// </summary>
        public int IssueTagNumber { get; set; }
        public string Title { get; set; }
        public string IssueTitle { get; set; }
        public string ShortTitle { get; set; }
        public string CoverTitle { get; set; }
        public string UndatedTitle { get; set; }
        public string UndatedReferenceTitle { get; set; }
        public int Year { get; set; }
        /// <summary>
        /// Matched per language; language 0's match supplies the KeySymbol fallback.
        /// </summary>
        public string Symbol { get; set; }
        public string KeySymbol { get; set; }
        public int Reserved { get; set; }
    }
}
