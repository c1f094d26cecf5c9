namespace Bradano.RenreRix.Services.Catalog
{
    using CommonServiceLocator;
    using Core.IO;
    using Http;
    using Meps.Catalog;
    using SQLite;
    using Splat;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Validation;
    using Bradano.Meps.XPlat.Core.Http;
    using Bradano.Meps.XPlat.Sqlite;
    using HttpClient = Bradano.Meps.XPlat.Plugins.HttpClient;

    /// <summary>
    /// Downloads an update package into the catalog's Pending folder, checks each file's hash
    /// against its signature, and then applies it. Whatever the outcome, the Pending folder is
    /// emptied afterwards.
    /// </summary>
    public class CatalogUpdatePackageApplicator : ICatalogUpdatePackageApplicator, IEnableLogger
    {
        internal CatalogUpdatePackageApplicator(
            ICatalogSelector catalogSelector = null,
            IDeltaApplicator deltaApplicator = null,
            ICatalogRemoteApiService catalogRemoteApiService = null,
            ISqliteDbManager databaseProvider = null)
        {
            _catalogSelector = catalogSelector ?? ServiceLocator.Current.GetInstance<ICatalogSelector>();
            _deltaApplicator = deltaApplicator ?? ServiceLocator.Current.GetInstance<IDeltaApplicator>();
            _catalogRemoteApiService = catalogRemoteApiService ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
            _databaseProvider = databaseProvider ?? SqliteDbManager.Current;
        }

        public async Task<CatalogUpdateResult> ApplyUpdatePackageAsync(
            CatalogUpdatePackage updatePackage,
            CatalogType catalogType)
        {
            Requires.NotNull(updatePackage, nameof(updatePackage));

            var fileStorage = await FileStorage.GetKnownFolderAsync(KnownFolder.Local).ConfigureAwait(false);
            // One folder per catalog type, named after the enum value, keeps Production and other
            // catalogs apart.
            var currentCatalogFolder = await fileStorage.CreateFolderAsync(catalogType.ToString(), CollisionOption.OpenExisting)
                                                                .ConfigureAwait(false);

            var pendingFolder = await currentCatalogFolder.CreateFolderAsync(
                    PendingFoldersName,
                    CollisionOption.OpenExisting)
                .ConfigureAwait(false);

            try
            {
                if (updatePackage.IsDeltasPackage)
                {
                    var deltasToApply = new List<CatalogDelta>();
                    var cts = new CancellationTokenSource();
                    // Deltas download in parallel. The Where filter is applied lazily as the tasks
                    // are created, so once one task cancels, entries not yet started are skipped.
                    await Task.WhenAll(updatePackage
                        .DownloadUrisBySignature
                        .Where(x => !cts.IsCancellationRequested)
                        .Select(async entry =>
                        {
                            try
                            {
                                var deltaSignature = entry.Key;
                                var deltaUri = entry.Value;
                                var deltaFileName = Path.GetFileName(deltaUri.LocalPath);

                                // If there has been an interruption and we have some pending updates, see if one is a valid file hash
                                var pendingDeltaFile = await pendingFolder.GetFileAsync(deltaFileName).ConfigureAwait(false);
                                // A file left in Pending by an interrupted run is reused only if
                                // its hash still matches the expected signature.
                                if (pendingDeltaFile != null &&
                                    (await pendingDeltaFile.ComputeHashAsync(SHA256.Create()).ConfigureAwait(false)).Equals(deltaSignature))
                                {
                                    // If the delta file was already cached, use it
                                    var cachedDelta = new CatalogDelta(await pendingDeltaFile.ExtractAsync().ConfigureAwait(false));
                                    // Tasks finish on different threads and List is not thread
                                    // safe, so adds go through a lock.
                                    lock (deltasToApply) { deltasToApply.Add(cachedDelta); }
                                }
                                else
                                {
                                    // Otherwise, fetch the delta
                                    pendingDeltaFile = await pendingFolder.CreateFileAsync(deltaFileName, CollisionOption.Overwrite).ConfigureAwait(false);

                                    var networkResponse = await HttpClient.SendAsync(_catalogRemoteApiService.BuildCatalogRequestMessage(HttpMethod.Get, deltaUri))
                                                                .ConfigureAwait(false);

                                    if (networkResponse.Payload != null)
                                    {
                                        await networkResponse.Payload.SaveToFileAsync(pendingDeltaFile).ConfigureAwait(false);
                                        if ((await pendingDeltaFile.ComputeHashAsync(SHA256.Create()).ConfigureAwait(false)).Equals(deltaSignature))
                                        {
                                            var downloadedDelta = new CatalogDelta(await pendingDeltaFile.ExtractAsync().ConfigureAwait(false));
                                            lock (deltasToApply) { deltasToApply.Add(downloadedDelta); }
                                            return;
                                        }

                                        // If we are downloading deltas and the hash doesn't pass, then doing a keyframe would just effectively be trying the same
                                        // download again and it will probably fail. So we just "cancel" the delta update, which will indicate to the parent Task
                                        // to delete them all since they are no longer valid, so another update attempt will be tried from the scratch, and hopefully
                                        // when it fails (ie, if there is a network issue) we will now be ready to do a keyframe
                                        // download
                                        cts.Cancel();
                                        return;
                                    }

                                    // A missing payload also counts as a failed delta.
                                    cts.Cancel();
                                }
                            }
                            catch (Exception e)
                            {
                                this.Log().Error("Error applying delta update package", e);

                                if (!cts.IsCancellationRequested)
                                {
                                    cts.Cancel();
                                }
                            }
                        }))
                        .ConfigureAwait(false);

                    // The delta task above is not guaranteed to not throw an exception if a cancel is requested (ie, there may still be async code continuing past
                    // a cancellation token check). Instead, we rely on this pattern to check if it succeeded or not and we should ignore any changes that may have occurred
                    var deltaFailed = cts.IsCancellationRequested;
                    if (!deltaFailed)
                    {
                        // Delta ordering is sometimes random (despite a well-defined spec for this behavior). So we bite the bullet and just order them by level,
                        // which should be sufficient. 
                        foreach (var delta in deltasToApply.OrderBy(d => d.Root.Revision.Level))
                        {
                            // Note we must get/reget the file to the latest before every update, as updating the database usually changes the file hash/signature
                            // and would cause a mismatch
                            var catalogFile = await _catalogSelector.GetLocalCatalogFileAsync(catalogType).ConfigureAwait(false);
                            // If one delta fails, the rest are not applied. Deltas that already
                            // went in stay in the database, and the caller is told a keyframe is
                            // needed.
                            if (!await TryApplyDeltaAsync(catalogFile, delta, _deltaApplicator).ConfigureAwait(false))
                            {
                                this.Log().Error($"{catalogType} delta {delta.Root.Revision.Level} failed. Falling back to keyframe");
                                deltaFailed = true;
                                break;
                            }
                        }
                    }

                    return deltaFailed ? CatalogUpdateResult.KeyframeRequired : CatalogUpdateResult.Success;
                }
                else
                {
                    // Catalog files are named by random uuid. This is technically not required, but it emulates the original Android solution
                    // and may aid in avoiding unintentional caching conflicts. (although technically any caching mechanism should check for signature first).
                    var tempFileName = Guid.NewGuid().ToString();

                    var updatedCatalogFile = await currentCatalogFolder.CreateFileAsync(tempFileName, CollisionOption.GenerateUniqueName)
                                                    .ConfigureAwait(false);

                    // there should only ever be one keyframe
                    var latestKeyframeSignature = updatePackage.DownloadUrisBySignature.First().Key;
                    // The keyframe is always cached in Pending as "catalog.db.gz", so a keyframe
                    // from an interrupted run can be found again.
                    var pendingKeyFrame = await pendingFolder.GetFileAsync("catalog.db.gz").ConfigureAwait(false);
                    if (pendingKeyFrame != null &&
                        (await pendingKeyFrame.ComputeHashAsync(SHA256.Create()).ConfigureAwait(false)).Equals(latestKeyframeSignature))
                    {
                        // If the keyframe file was already cached, use it
                        await pendingKeyFrame.ExtractToFileAsync(updatedCatalogFile).ConfigureAwait(false);
                    }
                    else
                    {
                        // Otherwise, fetch the keyframe
                        var keyframeUri = updatePackage.DownloadUrisBySignature.First().Value;
                        var networkResponse = await HttpClient.SendAsync(_catalogRemoteApiService.BuildCatalogRequestMessage(HttpMethod.Get, keyframeUri))
                                                        .ConfigureAwait(false);
                        if (networkResponse.Payload != null)
                        {
                            pendingKeyFrame = await pendingFolder.CreateFileAsync("catalog.db.gz", CollisionOption.Overwrite).ConfigureAwait(false);
                            await networkResponse.Payload.SaveToFileAsync(pendingKeyFrame).ConfigureAwait(false);
                            if (!(await pendingKeyFrame.ComputeHashAsync(SHA256.Create()).ConfigureAwait(false)).Equals(latestKeyframeSignature))
                            {
                                // A hash mismatch or an empty response throws instead of returning
                                // KeyframeRequired, because a keyframe has no further fallback.
                                // The finally block still clears Pending.
                                throw new Exception("Keyframe update failed");
                            }

                            await pendingKeyFrame.ExtractToFileAsync(updatedCatalogFile).ConfigureAwait(false);
                        }
                        else
                        {
                            throw new Exception("Keyframe update failed");
                        }
                    }

                    // Rename once the file contents have been saved and extracted
                    var newFileName = _catalogSelector.GetUniqueDatabaseFileName();
                    // The rename is the step that makes the new database visible to the selector.
                    // It happens only after extraction is complete.
                    await updatedCatalogFile.RenameAsync(newFileName, CollisionOption.GenerateUniqueName).ConfigureAwait(false);

                    // The old database file stays in place. The caller has to swap to the new file
                    // and drop any cached catalog.
                    return CatalogUpdateResult.SuccessCatalogSwapRequired;
                }
            }
            finally
            {
                // Cleanup errors are logged and swallowed, so they cannot hide the real result or
                // exception from the try block.
                try
                {
                    // Remove all pending to save space once catalog has been applied or there has been a failure
                    await Task.WhenAll((await pendingFolder.GetFilesAsync().ConfigureAwait(false))
                        .Select(f => f.DeleteAsync())).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    this.Log().Error("Error trying to clean up pending catalog update files", e);
                }
            }

        }

        /// <summary>
        /// Opens a read-write connection to the given file for a single delta and closes it
        /// afterwards. Each delta runs in its own transaction inside the applicator.
        /// </summary>
        private async Task<bool> TryApplyDeltaAsync(IFile catalogFile, CatalogDelta delta, IDeltaApplicator deltaApplicator)
        {
            var database = await _databaseProvider.GetReadWriteAsync(catalogFile.Path).ConfigureAwait(false);
            using (var openConnection = await database.OpenReadWriteAsync().ConfigureAwait(false))
            {
                return deltaApplicator.TryUpdateTransaction(delta, openConnection);
            }
        }

        internal const string PendingFoldersName = "Pending";
        private readonly ICatalogSelector _catalogSelector;
        private readonly IDeltaApplicator _deltaApplicator;
        private readonly ICatalogRemoteApiService _catalogRemoteApiService;
        private readonly ISqliteDbManager _databaseProvider;
    }
}
