/*
 * Decides what a catalog update needs and starts applying it. The base URL is resolved through the
 * remote API, with "/sl" appended when isSignLanguage is set, and cached once a non-null URL comes
 * back. FetchUpdates reads the remote catalog info and compares its revision with the database
 * from the shared query-provider stream. From that it obtains no package, a delta package or a
 * keyframe package. For each package it relays the keyframe's swap signal through FileSwapStarted
 * and raises Updated after the first successful application.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Newtonsoft.Json;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class CatalogUpdater : ICatalogUpdater
    {
        private readonly IObservable<string> _baseUri;
        private readonly IRemoteApi _remoteApi;
        private readonly IUpdatePackageProvider _updatePackageProvider;
        private readonly IObservable<ICatalogQueryProvider> _currentQueryProvider;
        private readonly Subject<Unit> _swapStarted = new Subject<Unit>();
        private readonly Subject<Unit> _updated = new Subject<Unit>();

        internal CatalogUpdater(
            bool isSignLanguage,
            Uri catalogRootUri,
            IRemoteApi remoteApi,
            IUpdatePackageProvider updatePackageProvider,
            IObservable<ICatalogQueryProvider> currentQueryProvider)
        {
            FileSwapStarted = _swapStarted.AsObservable();
            Updated = _updated.AsObservable();
            _remoteApi = remoteApi;
            _updatePackageProvider = updatePackageProvider;
            _currentQueryProvider = currentQueryProvider;

            // Captured by both lambdas below; it stays null until a resolve yields a URL, so a
            // null result is resolved again on the next subscription.
            string cachedUrl = null;
            var resolve = Observable.Defer(() =>
                    remoteApi.ResolveRootUrl(catalogRootUri.AbsoluteUri))
                .Select(url => url switch 
                { 
                    null => (string)null,
                    var resolvedUrl when !isSignLanguage => resolvedUrl,
                    var resolvedUrl => resolvedUrl + "/sl"
                })
                .Do(url => cachedUrl = url);
                
            // Defer reads cachedUrl at subscription time: the first subscription finds null and
            // switches to resolve, while a later one gets the stored URL without a remote call.
            _baseUri = Observable.Defer(() => Observable.Return(cachedUrl))
                .Select(url => url switch {
                    null => resolve,
                    var resolvedUrl => Observable.Return(resolvedUrl)
                })
                .Switch();  
        }

        public IObservable<Unit> FileSwapStarted { get; }

        /// <summary>
        /// Fires at most once per package, after the first successful keyframe or delta
        /// application.
        /// </summary>
        public IObservable<Unit> Updated { get; }

        /// <summary>
        /// On success emits one value: the package, or null when the base URL is null or nothing is
        /// needed, since WhereNotNull leaves the stream empty and DefaultIfEmpty fills it.
        /// </summary>
        public IObservable<ICatalogUpdatePackage> FetchUpdates(
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset) =>
            _baseUri
                .WhereNotNull()
                .SelectMany(baseUri => _remoteApi.Fetch(baseUri + "/catalog.info.json.gz")
                    .Select(_remoteApi.ReadAllGzip)
                    .Select(json => json switch { null => null, var jsonString => 
                        JsonConvert.DeserializeObject<CatalogInfo>(jsonString)})
                    .Select(remoteCatalogInfo => remoteCatalogInfo 
                        ?? throw new CatalogUpdateException(CatalogUpdateError.KeyframeProcessFailed, 
                            "fetching remote catalog info"))
                    .SelectMany(remoteCatalogInfo => _currentQueryProvider
                        .SelectMany(queryProvider => {
                            // queryProvider is null before a local database is open and after a
                            // file swap has begun.
                            if (queryProvider is {} queries)
                            {
                                // If there is an existing catalog we may be able to produce a delta package to apply to it, which is smaller that the full catalog. 
                                var currentRevision = queries.GetCurrentRevision().Level;

                                // Example: a remote revision of 12 against a local level of 12 or
                                // more yields a null package.
                                if (remoteCatalogInfo.Revision <= currentRevision)
                                {
                                    // Already up to date. Nothing to download. 
                                    return Observable.Return<ICatalogUpdatePackage>(null);
                                }
                                else
                                {
                                    // The delta index is keyed by revision; a delta package is
                                    // built only when the local revision is a key, e.g. local 10
                                    // with keys 10 and 11 gets deltas, while local 9 or a missing
                                    // index gets a keyframe.
                                    return _remoteApi.Fetch(baseUri + "/signed-delta.info.json.gz")
                                        .Select(_remoteApi.ReadAllGzip)
                                        .Select(json => json switch {null => null, var jsonString => 
                                            JsonConvert.DeserializeObject<Dictionary<int, DeltaRevision>>(jsonString)})
                                        .Select(remoteDeltas => remoteDeltas switch 
                                        {
                                            var deltas when deltas is {} && deltas.ContainsKey(currentRevision) => 
                                                _updatePackageProvider.CreatePackageWithDeltas(currentRevision, remoteCatalogInfo, deltas, baseUri, queries, addenda, validateZippedAsset),
                                            _ => // Revision was not found within deltas. Just build a new container
                                                 _updatePackageProvider.CreatePackageWithKeyframe(remoteCatalogInfo, baseUri, addenda, validateZippedAsset)
                                        });
                                }
                            }
                            else
                            {
                                // No existing catalog. Get complete package built with an initial catalog.
                                return Observable.Return(
                                    _updatePackageProvider.CreatePackageWithKeyframe(remoteCatalogInfo, baseUri, addenda, validateZippedAsset));
                            }
                        })))
                .Do(package =>
                {
                    // Nothing to download, so no events are raised.
                    if (package == null)
                        return;

                    package.KeyframeUpdate.FileSwapStarting.Take(1).Subscribe(_ => _swapStarted.OnNext(Unit.Default));

                    // With no delta, Never leaves the keyframe as the only way to finish. Each
                    // application falls back to the other on error, Merge runs both, and Take(1)
                    // raises Updated on the first value; errors are swallowed, so a failure only
                    // means Updated never fires.
                    var deltaOperation = package.DeltaUpdate?.ApplyUpdate ?? Observable.Never<Unit>();

                    package.KeyframeUpdate.ApplyUpdate
                        .OnErrorResumeNext(deltaOperation)
                        .Merge(deltaOperation.OnErrorResumeNext(package.KeyframeUpdate.ApplyUpdate))
                        .Take(1)
                        .Subscribe(
                            _ => _updated.OnNext(Unit.Default),
                            _ => { });
                })
                .DefaultIfEmpty()
                .Take(1);
    }
}
