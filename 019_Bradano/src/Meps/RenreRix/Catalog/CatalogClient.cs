/*
 * Builds written- or sign-language catalog clients from an HttpClient and a SQLite manager, and
 * republishes the latest loaded catalog. Create shares one RemoteApi between the updater and its
 * package provider. It hands the loader a factory, so each load builds an updater for its own
 * location, directory and queries.
 */
using Bradano.Meps.RenreRix.Catalog.Lifecycle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Catalog
{
    public static class CatalogClient
    {
        public static ICatalogClient CreateForWrittenLanguages(HttpClient httpClient, ISqliteDbManager dbManager)
        {
            return Create(isSignLanguage: false, httpClient, dbManager);
        }

        public static ICatalogClient CreateForSignLanguages(HttpClient httpClient, ISqliteDbManager dbManager)
        {
            return Create(isSignLanguage: true, httpClient, dbManager);
        }

        private static ICatalogClient Create(bool isSignLanguage, HttpClient httpClient, ISqliteDbManager dbManager)
        {
            var remoteApi = new RemoteApi(httpClient);

            // The factory captures isSignLanguage, so every updater this client builds uses the
            // same language kind.
            CatalogUpdaterProvider buildUpdater = ( remoteLocation, catalogDirectory, queries ) =>
                new CatalogUpdater( isSignLanguage, remoteLocation, remoteApi, new UpdatePackageProvider( catalogDirectory, remoteApi, dbManager ), queries );

            return new CatalogClientImpl( new CatalogLoader( dbManager, buildUpdater ) );
        }

        private sealed class CatalogClientImpl : ICatalogClient
        {
            internal CatalogClientImpl( ICatalogLoader loader )
            {
                _loader = loader;
                // AsObservable hides the subject so observers cannot push catalogs, and its
                // one-item replay gives late subscribers the latest catalog.
                CurrentCatalog = _catalog.AsObservable();
            }

            public IObservable<ICatalog> CurrentCatalog { get; }

            public IObservable<ICatalog> LoadCatalog( Uri remoteLocation, DirectoryInfo localLocation,
                                                      IEnumerable<PublicationAddendum> addenda, ValidateAsset validateZippedAsset )
            {
                // The load stays connected after callers stop listening, so the catalog reloaded after
                // each update still reaches CurrentCatalog; a new load replaces the previous one.
                var catalogs = _loader.LoadCatalog( remoteLocation, localLocation, addenda, validateZippedAsset ).Replay( 1 );
                // Subscribing before Connect keeps the first catalog from being missed. Errors are
                // dropped here, so CurrentCatalog keeps its last catalog while the returned
                // observable still reports the failure. Assigning disposes the previous load.
                _load.Disposable = new CompositeDisposable( catalogs.Subscribe( _catalog.OnNext, _ => { } ), catalogs.Connect() );
                return catalogs;
            }

            private readonly ICatalogLoader _loader;
            private readonly ReplaySubject<ICatalog> _catalog = new ReplaySubject<ICatalog>( 1 );
            private readonly SerialDisposable _load = new SerialDisposable();
        }
    }
}
