/*
 * Stages a fresh copy of the catalog update files on local storage. It empties a Pending folder,
 * then asks the update package builder which files the current catalog type needs. It then
 * downloads every listed file concurrently into that folder. Requests come from the remote API
 * service's BuildCatalogRequestMessage, so they carry the same Authorization handling as other
 * catalog calls.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Services.Http;
using Bradano.Meps.XPlat.Plugins;
using HttpClient = Bradano.Meps.XPlat.Plugins.HttpClient;

namespace Bradano.RenreRix.Services.Catalog
{
    public class CatalogDataStagingService : ICatalogDataStagingService
    {
        private readonly ICatalogService _catalogService;
        private readonly ICatalogUpdatePackageBuilder _updatePackageBuilder;
        private readonly ICatalogRemoteApiService _catalogRemoteApiService;

        /// <summary>
        /// Any dependency left null is resolved from the service locator, so tests can pass fakes
        /// while production callers pass nothing.
        /// </summary>
        public CatalogDataStagingService(ICatalogService catalogService = null, ICatalogUpdatePackageBuilder updatePackageBuilder = null, ICatalogRemoteApiService catalogRemoteApiService = null)
        {
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _updatePackageBuilder = updatePackageBuilder ?? ServiceLocator.Current.GetInstance<ICatalogUpdatePackageBuilder>();
            _catalogRemoteApiService = catalogRemoteApiService ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
        }

        /// <summary>
        /// Returns the builder's result unchanged when it carries no package. Otherwise it returns
        /// the first download result that has an error, or the first result when none failed.
        /// </summary>
        public async Task<INetworkRequestResult> StageCatalogDataAsync(IFolder pendingFolder = null)
        {
            var catalogType = _catalogService.CurrentCatalogType;

            // Clear pending folder
            if (pendingFolder == null)
            {
                // With no folder supplied, files are staged in <known folder>/<catalog
                // type>/Pending, and each level is created if missing. For example, a Production
                // catalog stages into Production/Pending.
                IFolder knownFolder = await FileStorage.GetKnownFolderAsync().ConfigureAwait(false);
                IFolder catalogFolder = await knownFolder.CreateFolderAsync(catalogType.ToString(), CollisionOption.OpenIfExists).ConfigureAwait(false);
                pendingFolder = await catalogFolder.CreateFolderAsync("Pending", CollisionOption.OpenIfExists).ConfigureAwait(false);
            }

            // Every existing file is deleted, and all deletions finish before the download starts,
            // so files from an earlier staging run do not sit beside the new package's files.
            var pendingFilesCleanupTasks = (await pendingFolder.GetFilesAsync().ConfigureAwait(false)).Select(f => f.DeleteAsync());
            await Task.WhenAll(pendingFilesCleanupTasks).ConfigureAwait(false);

            // Get update package
            var packageResult = await _updatePackageBuilder.TryGetUpdatePackageAsync(catalogType).ConfigureAwait(false);
            var package = packageResult.Payload;
            if (package == null)
            {
                return packageResult;
            }

            // Download files within the update package to the pending folder
            var results = await Task.WhenAll(package.DownloadUrisBySignature.Select(async entry =>
            {
                var remoteUri = entry.Value;
                // The local name is the last segment of the remote URI, so .../assets/x.db.gz is
                // saved as x.db.gz. A file with the same name is overwritten.
                var destinationFile = await pendingFolder.CreateFileAsync(Path.GetFileName(remoteUri.ToString()), CollisionOption.ReplaceExisting).ConfigureAwait(false);
                var requestResult = await HttpClient.SendAsync(_catalogRemoteApiService.BuildCatalogRequestMessage(
                        HttpMethod.Get,
                        remoteUri))
                    .ConfigureAwait(false);
                // A response body is written to disk only when the request produced one. The
                // result is still returned either way, so the caller can pick out failures.
                if (requestResult.Payload != null)
                {
                    await requestResult.Payload.SaveToFileAsync(destinationFile);
                }
                return requestResult;
            })).ConfigureAwait(false);

            // Return a failure result if any exist
            return results.FirstOrDefault(r => r.Error != null) ?? results.First();
        }
    }
}
