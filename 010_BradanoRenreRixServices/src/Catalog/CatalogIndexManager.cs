/*
 * Adds a fixed set of composite indexes to a catalog SQLite database. The statements run one after
 * another on a single read-write connection, which is disposed when they finish.
 */
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Services.Catalog
{
    /// <summary>
    /// Provides a service to create indexes for catalog database files
    /// </summary>
    sealed class CatalogIndexManager : ICatalogIndexManager
    {
        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running the whole list again on a database that
        /// already has these indexes changes nothing and raises no duplicate-index error. Column
        /// order matters, because SQLite can use an index for queries that constrain its leading
        /// columns. That is why DatedText has two indexes, one led by Start and one led by End: a
        /// query filtering only on End and Class can use the second.
        /// </summary>
        private static readonly string[] CatalogIndexes =
        {
            "CREATE INDEX IF NOT EXISTS IX_AvailableBibleBook_Book_PublicationId ON AvailableBibleBook(Book, PublicationId);",

            "CREATE INDEX IF NOT EXISTS IX_Category_Id_ParentId ON Category(Id, ParentId);",

            "CREATE INDEX IF NOT EXISTS IX_CategoryName_LanguageId_CategoryId_Name ON CategoryName(LanguageId, CategoryId, Name);",

            "CREATE INDEX IF NOT EXISTS IX_DatedText_Start_End_Class_PublicationId ON DatedText(Start, End, Class, PublicationId);",
            "CREATE INDEX IF NOT EXISTS IX_DatedText_End_Class_PublicationId ON DatedText(End, Class, PublicationId);",

            "CREATE INDEX IF NOT EXISTS IX_MediaAsset_PublicationId_Id ON MediaAsset(PublicationId, Id);",
            "CREATE INDEX IF NOT EXISTS IX_MediaAsset_PublicationId_BookNumber ON MediaAsset(PublicationId, BookNumber);",
            "CREATE INDEX IF NOT EXISTS IX_MediaAsset_CatalogedOn_PublicationId ON MediaAsset(CatalogedOn, PublicationId);",
            "CREATE INDEX IF NOT EXISTS IX_MediaAsset_GenerallyAvailableDate_MepsLanguageId_ConventionReleaseDayNumber_PublicationId ON MediaAsset(GenerallyAvailableDate, MepsLanguageId, ConventionReleaseDayNumber, PublicationId);",

            "CREATE INDEX IF NOT EXISTS IX_MediaAssetCategoryMap_CategoryId_MediaAssetId ON MediaAssetCategoryMap(CategoryId, MediaAssetId);",

            "CREATE INDEX IF NOT EXISTS IX_MediaAssetImageMap_ImageAssetId_MediaAssetId ON MediaAssetImageMap(ImageAssetId, MediaAssetId);",

            "CREATE INDEX IF NOT EXISTS IX_Publication_PublicationTypeId_MepsLanguageId_Reserved ON Publication(PublicationTypeId, MepsLanguageId, Reserved);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_Reserved_Id_MepsLanguageId ON Publication(Reserved, Id, MepsLanguageId);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_Id_MepsLanguageId_PublicationRootKeyId_IssueTagNumber_Reserved_MepsLanguageId ON Publication(PublicationRootKeyId, IssueTagNumber, Reserved, MepsLanguageId);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_KeySymbol_MepsLanguageId_IssueTagNumber_Year ON Publication(KeySymbol, MepsLanguageId, IssueTagNumber, Year);",

            "CREATE INDEX IF NOT EXISTS IX_PublicationAsset_PublicationId_Id ON PublicationAsset(PublicationId, Id);",
            "CREATE INDEX IF NOT EXISTS IX_PublicationAsset_CatalogedOn ON PublicationAsset(CatalogedOn);",
            "CREATE INDEX IF NOT EXISTS IX_PublicationAsset_GenerallyAvailableDate_MepsLanguageId_ConventionReleaseDayNumber_PublicationId ON PublicationAsset(GenerallyAvailableDate, MepsLanguageId, ConventionReleaseDayNumber, PublicationId);",

            "CREATE INDEX IF NOT EXISTS IX_PublicationAssetImageMap_ImageAssetId_PublicationAssetId ON PublicationAssetImageMap(ImageAssetId, PublicationAssetId);",

            "CREATE INDEX IF NOT EXISTS IX_PublicationAttribute_Id_Name ON PublicationAttribute(Id, Name);",

            "CREATE INDEX IF NOT EXISTS IX_PublicationAttributeMap_PublicationAttributeId_PublicationId ON PublicationAttributeMap(PublicationAttributeId, PublicationId);",

            "CREATE INDEX IF NOT EXISTS IX_PublicationDocument_DocumentId_PublicationId ON PublicationDocument(DocumentId, PublicationId);"
        };

        /// <summary>
        /// The caller supplies a writable database, and the connection comes from
        /// OpenReadWriteAsync. The using block closes it even if a statement throws, and in that
        /// case the remaining statements are not run.
        /// </summary>
        public async Task CreateIndexesAsync(IWritableSqliteDb database)
        {
            using (var connection = await database.OpenReadWriteAsync().ConfigureAwait(false))
            {
                foreach (var statement in CatalogIndexes)
                {
                    // Execute is called synchronously, so the statements are applied strictly in
                    // list order on the one connection.
                    connection.Execute(statement);
                }
            }
        }
    }
}
