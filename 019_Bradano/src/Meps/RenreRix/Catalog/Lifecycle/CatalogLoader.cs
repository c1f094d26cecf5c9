/*
 * Opens the local SQLite catalog and emits a fresh catalog after each update. LoadCatalog shares a
 * BehaviorSubject of query providers with the updater it builds, so the updater reads the open
 * database and the loader can clear it. UpdateCatalog opens catalog.db, first fetching a package
 * when the file is absent, then publishes the query provider and emits a Catalog; the first
 * Updated signal makes it run again. A FileSwapStarted signal pushes null so nothing queries a
 * file being replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class CatalogLoader : ICatalogLoader
    {
        private readonly CatalogUpdaterProvider _updaterProvider;
        private readonly ISqliteDbManager _dbManager;

        internal CatalogLoader(ISqliteDbManager dbManager, CatalogUpdaterProvider updaterProvider)
        {
            _updaterProvider = updaterProvider;
            _dbManager = dbManager;
        }

        public IObservable<ICatalog> LoadCatalog(
            Uri remoteLocation, 
            DirectoryInfo localLocation,
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset)
        {
            // CreateDirectory returns the directory whether or not it existed, so the paths below
            // point into a real folder.
            localLocation = Directory.CreateDirectory(localLocation.FullName);

            // Starts as null so the updater sees no open catalog until QueryDatabase publishes
            // one.
            var queries = new BehaviorSubject<ICatalogQueryProvider>(null);

            var updater = _updaterProvider(remoteLocation, localLocation, queries);

            var catalogFile = new FileInfo(Path.Combine(localLocation.FullName, "catalog.db"));

            // Image assets sit in "assets" beside the catalogs folder, as in the remote layout of
            // the catalog service.
            var imageAssetsRoot = new Uri(remoteLocation, "assets");

            return UpdateCatalog();

            IObservable<ICatalogQueryProvider> QueryDatabase() =>
                Observable.FromAsync(() => _dbManager.GetReadWriteAsync(catalogFile.FullName))
                    .Select(db => new CatalogQueryProvider(db));

            IObservable<ICatalog> UpdateCatalog()
            {
                catalogFile.Refresh();

                return Observable.Return(catalogFile.Exists)
                    .SelectMany(exists =>
                    {
                        updater.FileSwapStarted
                            .Select(_ => (ICatalogQueryProvider)null)
                            .Take(1)
                            .Subscribe(queries.OnNext);

                        // options is null when no package came back, and then the database is
                        // opened directly; otherwise only the keyframe part is applied first,
                        // AutoConnect(1) connecting it on this subscription.
                        IObservable<ICatalog> loaded = (exists
                                ? Observable.Return(Unit.Default)
                                : updater.FetchUpdates(addenda, validateZippedAsset)
                                    .SelectMany(options => options?.KeyframeUpdate.ApplyUpdate.AutoConnect(1)
                                        ?? Observable.Return(Unit.Default)))
                            .SelectMany(_ => QueryDatabase())
                            .Do(queries.OnNext)
                            .Select(_ => (ICatalog)new Catalog(imageAssetsRoot, queries, updater));

                        return loaded.Merge(updater.Updated
                            .Take(1)
                            .SelectMany(_ => UpdateCatalog()));
                    });
            }
        }
    }
}
