using CommonServiceLocator;

using MepsCatalog = Bradano.RenreRix.Meps.Catalog;

namespace Bradano.RenreRix.Services.Catalog
{
    using Core.IO;
    using Meps.Catalog;
    using Splat;
    using System;
    using System.IO;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using Bradano.Meps.XPlat.Plugins;

    /// <summary>
    /// Hands out the current catalog and reports catalog updates to subscribers. It caches the last
    /// catalog it resolved for the current type, so a lookup for that type only goes to the selector when the
    /// cache is empty.
    /// </summary>
    public class CatalogService : ICatalogService, IEnableLogger
    {
        public const string SignatureFileName = "catalog.sig";
        public const CatalogType DefaultCatalogType = CatalogType.Production;

        internal CatalogService(
            ICatalogSelector catalogSelector = null,
            ICatalogUpdater catalogUpdater = null)
        {
            _catalogSelector = catalogSelector ?? ServiceLocator.Current.GetInstance<ICatalogSelector>();
            _catalogUpdater = catalogUpdater ?? ServiceLocator.Current.GetInstance<ICatalogUpdater>();

            CurrentCatalogType = DefaultCatalogType;
            // Synchronized because updater results and switch requests can push values from
            // different threads, and an Rx subject needs its calls serialized.
            _catalogUpdatedSubject = Subject.Synchronize(new Subject<bool>());
            
            CatalogUpdated = _catalogUpdatedSubject.AsObservable();

            // The updater is expected to retry with a keyframe itself, so KeyframeRequired
            // reaching here ends the stream with an error. After OnError, subscribers receive no
            // further notifications.
            _catalogUpdater.CatalogUpdateResults.Subscribe(result =>
            {
                switch (result.Key)
                {
                    case MepsCatalog.CatalogUpdateResult.KeyframeRequired:
                        _catalogUpdatedSubject.OnError(new System.InvalidOperationException(
                            $"A {result} should never get this far. The updater service should have retried with a force keyframe flag"));
                        break;
                    case MepsCatalog.CatalogUpdateResult.Success:
                        _catalogUpdatedSubject.OnNext(true);
                        break;
                    // A keyframe writes a new database file, so the cached catalog points at the
                    // old one and has to be dropped before subscribers are notified.
                    case MepsCatalog.CatalogUpdateResult.SuccessCatalogSwapRequired:
                        InvalidateCatalogAndNotifyOfKeyframeChange();
                        break;
                    case MepsCatalog.CatalogUpdateResult.NoUpdatesFound:
                        _catalogUpdatedSubject.OnNext(false);
                        break;
                }
            });
        }

        public IObservable<bool> CatalogUpdated { get; }

        public CatalogType CurrentCatalogType { get; private set; }

        public Task<ICatalog> GetCatalogAsync()
        {
            return GetCatalogAsync(CurrentCatalogType);
        }

        public async Task<ICatalog> GetCatalogAsync(CatalogType catalogType)
        {
            // The cache only holds a catalog of CurrentCatalogType. A request for any other type
            // always goes to the selector.
            if (catalogType == CurrentCatalogType)
            {
                var catalog = _cachedCatalog.Value;
                if (catalog != null)
                {
                    return catalog;
                }
            }

            var returnedCatalog = await _catalogSelector.GetCatalogAsync(catalogType).ConfigureAwait(false);
            if (returnedCatalog != null)
            {
                // The cache is only written when catalogType is the current type, so a request for
                // another type leaves the cached catalog untouched.
                if (catalogType == CurrentCatalogType)
                {
                    _cachedCatalog.Value = returnedCatalog;
                }
                return returnedCatalog;
            }

            return null;
        }

        public async Task<bool> TrySwitchCatalogAsync(CatalogType catalogType)
        {
            if (catalogType == CurrentCatalogType)
            {
                return false;
            }

            // Dropping the cache first stops readers from getting the old type's catalog during
            // the switch. It also raises a CatalogUpdated(true) notification before the update has
            // run.
            if (await GetCatalogAsync(catalogType).ConfigureAwait(false) != null)
            {
                InvalidateCatalogAndNotifyOfKeyframeChange();
            }

            try
            {
                //this will trigger a new catalog event, so we don't want to emit a new catalog available event ourselves
                await TryUpdateCatalogAsync(catalogType).ConfigureAwait(false);
            }
            catch // if we don't have a catalog installed, that will be an exception here, and thus return false. 
            {
                return false;
            }
            
            // This is only set once the update call has completed without throwing, so a failed
            // switch leaves the current type unchanged.
            CurrentCatalogType = catalogType;
            return true;
        }

        public Task<INetworkRequestResult> TryUpdateCatalogAsync()
        {
            return TryUpdateCatalogAsync(CurrentCatalogType);
        }

        public Task<INetworkRequestResult> TryUpdateCatalogAsync(CatalogType catalogType)
        {
            return _catalogUpdater.CheckForUpdateAsync(catalogType);
        }

        private void InvalidateCatalogAndNotifyOfKeyframeChange()
        {
            // Null makes the next GetCatalogAsync for the current type reload from the selector.
            _cachedCatalog.Value = null;
            _catalogUpdatedSubject.OnNext(true);
        }

        private readonly ICatalogSelector _catalogSelector;
        private readonly ICatalogUpdater _catalogUpdater;
        private readonly ISubject<bool, bool> _catalogUpdatedSubject;
        private readonly ConcurrentCatalogCache _cachedCatalog = new ConcurrentCatalogCache();

        // local file paths to copy files from app bundle if available
        public static readonly string PathToDatabaseRelativeToAppBundle = Path.Combine("Catalog", "catalog.db.gz");
        public static readonly string PathToSignatureRelativeToAppBundle = Path.Combine("Catalog", SignatureFileName);

        /// <summary>
        /// Guards the single cached reference with a lock so reads and writes from different
        /// threads see a whole value.
        /// </summary>
        private sealed class ConcurrentCatalogCache
        {
            internal ICatalog Value
            {
                get { lock (this) { return _catalog; } }
                set { lock (this) { _catalog = value; } }
            }

            private ICatalog _catalog = null;
        }
    }
}
