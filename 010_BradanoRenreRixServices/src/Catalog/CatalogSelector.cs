using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Services.Catalog
{
    /// <summary>
    /// Provides a service to select a catalog database based on the catalogs stored locally
    /// and the <see cref="CatalogType"/> that is configured.
    /// </summary>
    sealed class CatalogSelector : ICatalogSelector, IEnableLogger
    {
        private const string CatalogFileNameFormat = "catalog_{0}.db";

        private readonly ISqliteDbManager _databaseProvider;
        private readonly ICatalogIndexManager _indexManager;

        internal CatalogSelector(ISqliteDbManager databaseProvider = null, ICatalogIndexManager catalogIndexManager = null)
        {
            _databaseProvider = databaseProvider ?? SqliteDbManager.Current;
            _indexManager = catalogIndexManager ?? ServiceLocator.Current.GetInstance<ICatalogIndexManager>();
        }

        public async Task<ICatalog> GetCatalogAsync(CatalogType catalogType)
        {
            var catalogFile = await GetLocalCatalogFileAsync(catalogType).ConfigureAwait(false);
            if (catalogFile == null)
            {
                return null;
            }

            // Indexes are created through a read-write handle before the read-only handle is
            // opened, because the read-only connection cannot create them.
            await _indexManager.CreateIndexesAsync(await _databaseProvider.GetReadWriteAsync(catalogFile.Path).ConfigureAwait(false)).ConfigureAwait(false);
            return new Bradano.RenreRix.Meps.Catalog.Catalog(await _databaseProvider.GetReadonlyAsync(catalogFile.Path).ConfigureAwait(false));
        }

        public string GetUniqueDatabaseFileName()
        {
            // The UTC tick count gives a numeric suffix that GetLocalCatalogFileAsync parses to
            // find the newest file, for example catalog_638000000000000000.db.
            return string.Format(CatalogFileNameFormat, DateTimeOffset.UtcNow.UtcTicks);
        }

        public async Task<IFile> GetLocalCatalogFileAsync(CatalogType catalogType)
        {
            var knownFolder = await FileStorage.GetKnownFolderAsync().ConfigureAwait(false);
            var catalogDir = await knownFolder.CreateFolderAsync(catalogType.ToString(), CollisionOption.OpenIfExists).ConfigureAwait(false);

            // Get the files in the folder
            var files = await catalogDir.GetFilesAsync().ConfigureAwait(false);

            // Order the database files by their timestamp in the name. The catalog databases should always have a full file path in this form: {CatalogNameWithTimestamp}.{Extension}
            var databaseFiles = files.Where(f => Path.GetExtension(f.Path).ToLower().Equals(".db")).ToList();
            if (!databaseFiles.Any())
            {
                // If none found, return null
                return null;
            }
            
            // If we only find one, just return it.
            IFile latestCatalogFile;
            // With a single .db file the name is never parsed, so a name without "_" works only in
            // this case.
            if (databaseFiles.Count == 1)
            {
                latestCatalogFile = databaseFiles.First();
            }
            else 
            {
                // Otherwise we need to find the latest and remove the rest.
                latestCatalogFile = databaseFiles.OrderByDescending(file => long.Parse(Path.GetFileNameWithoutExtension(file.Path).Split('_')[1])).First();

                // Remove all the old catalog files.
                foreach (var file in files.Where(f => !f.Equals(latestCatalogFile)))
                {
                    // Only the older .db files are removed. Files with other extensions in the
                    // folder are left alone.
                    if (databaseFiles.Contains(file))
                    {
                        await _databaseProvider.RemoveAsync(file.Path).ConfigureAwait(false);
                    }
                }
            }

            return latestCatalogFile;
        }        
    }
}
