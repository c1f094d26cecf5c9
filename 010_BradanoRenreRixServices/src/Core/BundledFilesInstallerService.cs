using System.IO;
using System.Threading.Tasks;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Services.Core
{
    /// <summary>
    /// Exposes helper functions for working with files from the app Bundle (resources copied from the project's build output).
    /// Fetches a copy of the MepsUnit and catalog database from the AppBundle then extracts or copies
    /// it to the data directory.
    /// </summary>
    public class BundledFilesInstallerService : IBundledFilesInstallerService, IEnableLogger
    {
        private readonly IAppBundle _appBundle;
        private readonly ISqliteDbManager _sqliteDatabaseProvider;
        private readonly ICatalogSelector _catalogSelector;
        internal static readonly string PathToShippedMepsUnitRelativeToAppBundle = Path.Combine("MepsUnit", "mepsunit.db");

        /// <summary>
        /// Initializes a new instance of the <see cref="BundledFilesInstallerService"/> class.
        /// </summary>
        /// <param name="applicationBundle">The application bundle.</param>
        /// <param name="sqliteDatabaseProvider">The cross-platform sqlite database provider</param>
        /// <param name="catalogSelector">The catalog database selector and profile picker</param>
        internal BundledFilesInstallerService(IAppBundle applicationBundle = null, ISqliteDbManager sqliteDatabaseProvider = null, ICatalogSelector catalogSelector = null)
        {
            // Dependencies that are not supplied are resolved from the service locator or the
            // shared SQLite manager.
            _appBundle = applicationBundle ?? ServiceLocator.Current.GetInstance<IAppBundle>();
            _sqliteDatabaseProvider = sqliteDatabaseProvider ?? SqliteDbManager.Current;
            _catalogSelector = catalogSelector ?? ServiceLocator.Current.GetInstance<ICatalogSelector>();
        }        

        /// <summary>Copies the meps unit database from the AppBundle "copy to output directory" shipped files to the data directory.</summary>
        /// <returns>Returns an IReadableSqliteDb instance</returns>
        public async Task<IReadableSqliteDb> InstallMepsUnitAsync()
        {
            var fileName = Path.GetFileName(PathToShippedMepsUnitRelativeToAppBundle);
            var dataFolder = await FileStorage.GetKnownFolderAsync(KnownFolder.ApplicationDataLocal).ConfigureAwait(false);

            var existingMepsUnit = await dataFolder.GetFileAsync(fileName).ConfigureAwait(false);

            if (existingMepsUnit != null)
            {
                // Any existing copy is removed, so the bundled unit database always replaces the
                // installed one.
                await existingMepsUnit.DeleteAsync().ConfigureAwait(false);
            }

            // GenerateUniqueName gives a fresh file even if the delete did not take effect.
            var mepsUnit = await dataFolder.CreateFileAsync(fileName, CollisionOption.GenerateUniqueName).ConfigureAwait(false);
            await _appBundle.CopyAsync(PathToShippedMepsUnitRelativeToAppBundle, mepsUnit).ConfigureAwait(false);
            return await _sqliteDatabaseProvider.GetReadonlyAsync(mepsUnit.Path).ConfigureAwait(false);
        }

        /// <summary>Checks whether the catalog exists. If not, it installs the catalog file shipped in the AppBundle.</summary>
        /// <param name="catalogType">The catalog type that shipped with the app</param>
        /// <returns>A catalog instance for the catalogType specified</returns>
        public async Task<ICatalog> CheckInstallCatalogAsync(CatalogType catalogType)
        {
            var catalog = await _catalogSelector.GetCatalogAsync(catalogType).ConfigureAwait(false);

            // An existing catalog is returned as it is. The bundled copy is only installed when
            // none is found.
            if (catalog != null)
            {
                return catalog;
            }

            var catalogFolder = await FileStorage.GetKnownFolderAsync(KnownFolder.Catalogs).ConfigureAwait(false);

            var destinationFolderName = catalogType.ToString();

            var destinationFolder = await catalogFolder.GetFolderAsync(destinationFolderName).ConfigureAwait(false);

            if (destinationFolder != null)
            {
                try
                {
                    // A failed folder delete is tolerated because the database file name created
                    // below is unique.
                    await destinationFolder.DeleteAsync(true).ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    this.Log().Warn("Tried to delete existing catalog file on app upgrade. Can still install the bundled catalog since the filename will be unique", ex);
                }
            }

            destinationFolder = await catalogFolder.CreateFolderAsync(destinationFolderName, CollisionOption.OpenIfExists).ConfigureAwait(false);            

            string catalogRelativeToAppBundlePath;

            catalogRelativeToAppBundlePath = System.IO.Path.GetFileName(CatalogService.PathToDatabaseRelativeToAppBundle);

            string fileName;
            IFile copiedSourceFile, destinationFile;
            // The bundled file is first copied under its own name, then expanded or copied to the
            // unique name, and finally the temporary copy is deleted.
            copiedSourceFile = await destinationFolder.CreateFileAsync(catalogRelativeToAppBundlePath, CollisionOption.ReplaceExisting).ConfigureAwait(false);
            await _appBundle.CopyAsync(CatalogService.PathToDatabaseRelativeToAppBundle, copiedSourceFile).ConfigureAwait(false);
            fileName = _catalogSelector.GetUniqueDatabaseFileName();
            destinationFile = await destinationFolder.CreateFileAsync(fileName, CollisionOption.ReplaceExisting).ConfigureAwait(false);

            // The bundled catalog may be shipped either compressed or plain, so the gzip header
            // decides whether it is extracted or copied.
            if (await copiedSourceFile.GetHasGZipHeaderAsync().ConfigureAwait(false))
            {
                await copiedSourceFile.ExtractToFileAsync(destinationFile).ConfigureAwait(false);
            }
            else
            {
                await copiedSourceFile.CopyAsync(destinationFile).ConfigureAwait(false);    
            }

            await copiedSourceFile.DeleteAsync().ConfigureAwait(false);
            // The catalog is looked up again so that the selector finds the newly written
            // database.
            return await _catalogSelector.GetCatalogAsync(catalogType).ConfigureAwait(false);
        }
    }
}
