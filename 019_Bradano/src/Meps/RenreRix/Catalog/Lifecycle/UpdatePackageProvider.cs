/*
 * Builds update packages for one catalog folder. Each package pairs a KeyframeUpdate with an
 * optional DeltaUpdate, and both parts share the same remote API, database manager, addenda and
 * asset validator. CreatePackageWithKeyframe leaves the delta part null. CreatePackageWithDeltas
 * keeps only revisions newer than the current one and adds a DeltaUpdate only if any remain.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class UpdatePackageProvider : IUpdatePackageProvider
    {
        /// <summary>
        /// A read-only holder that stores both parts exactly as given, including a null delta part.
        /// </summary>
        private sealed class AvailableUpdateImpl : ICatalogUpdatePackage
        {
            public AvailableUpdateImpl(IKeyframeUpdate keyframeUpdate, IDeltaUpdate deltaUpdate)
            {
                this.KeyframeUpdate = keyframeUpdate;
                this.DeltaUpdate = deltaUpdate;
            }

            public IKeyframeUpdate KeyframeUpdate { get; }

            public IDeltaUpdate DeltaUpdate { get; }
        }

        private readonly DirectoryInfo _catalogDirectory;
        private readonly IRemoteApi _remoteApi;
        private readonly ISqliteDbManager _dbManager;

        internal UpdatePackageProvider(DirectoryInfo catalogDirectory, IRemoteApi remoteApi, ISqliteDbManager dbManager)
        {
            _catalogDirectory = catalogDirectory;
            _remoteApi = remoteApi;
            _dbManager = dbManager;
        }

        public ICatalogUpdatePackage CreatePackageWithKeyframe(CatalogInfo catalogInfo, string baseUri, IEnumerable<PublicationAddendum> addenda, ValidateAsset validateZippedAsset)
        {
            var keyframeUpdate = new KeyframeUpdate(catalogInfo, baseUri, _catalogDirectory, _remoteApi, _dbManager, addenda, validateZippedAsset);
            return new AvailableUpdateImpl(keyframeUpdate, null);
        }

        public ICatalogUpdatePackage CreatePackageWithDeltas(int currentRevision, 
                                                             CatalogInfo catalogInfo, 
                                                             IReadOnlyDictionary<int, DeltaRevision> deltaInfo, 
                                                             string baseUri, 
                                                             ICatalogQueryProvider queries, 
                                                             IEnumerable<PublicationAddendum> addenda, 
                                                             ValidateAsset validateZippedAsset)
        {
            // For example, with currentRevision 5 and deltas keyed 4, 5, 6 and 7, the strict
            // comparison keeps only 6 and 7. The copy into a new dictionary leaves the caller's
            // dictionary untouched.
            deltaInfo = deltaInfo.Where(delta => delta.Key > currentRevision)
                            .ToDictionary(entry => entry.Key,
                                          entry => entry.Value);
            // A keyframe is built even when deltas exist, so every package from this method
            // carries a full replacement as well.
            var keyframeUpdate = new KeyframeUpdate(catalogInfo, baseUri, _catalogDirectory, _remoteApi, _dbManager, addenda, validateZippedAsset);
            // If no revision is newer than currentRevision, the delta part is null and only the
            // keyframe remains.
            return new AvailableUpdateImpl(keyframeUpdate, deltaInfo.Any() ? new DeltaUpdate(deltaInfo, baseUri, _remoteApi, queries, addenda, validateZippedAsset) : null);
        }
    }
}
