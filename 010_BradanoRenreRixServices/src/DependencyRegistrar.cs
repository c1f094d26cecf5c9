/*
 * Fills the Splat resolver with the services' implementations: gate defaults, singletons and
 * HttpClients, each client with its own handler chain. Most services are lazy singletons created
 * on first resolution. The MEPS unit provider, download manager, catalog client and catalog
 * selector are instead created during this call. The user agent is read from CommonServiceLocator,
 * so it must already be registered when Register runs. The catalog client and the catalog selector
 * share one authentication handler instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Display;
using Bradano.RenreRix.Services.Endpoints;
using Bradano.RenreRix.Services.Images;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.MepsUnit;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.Services.YearText;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.Sqlite;
using Xamarin.Essentials;
using Xamarin.Essentials.Implementation;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace Bradano.RenreRix.Services {
    public static class DependencyRegistrar {
        private const string DefaultPubMediaDomain = "https://app.cdn.example";

        public static void Register( IMutableDependencyResolver resolver ) {
            // The gates the services consult; a state stored on an earlier run wins over these
            // first-run defaults (downloads over cellular need the user's permission).
            GatekeeperClientExtensions.RegisterGate( null, "offline_mode_gate_locked", false );
            GatekeeperClientExtensions.RegisterGate( null, "download_over_cellular_gate_locked", true );
            GatekeeperClientExtensions.RegisterGate( null, "stream_over_cellular_gate_locked", false );
            resolver.RegisterLazySingleton( () => new DeviceInfoImplementation(), typeof( Xamarin.Essentials.Interfaces.IDeviceInfo ) );
            resolver.RegisterLazySingleton( () => new AppInstallationService( null, null ), typeof( IAppInstallationService ) );
            resolver.RegisterLazySingleton( () => new AppUpgradeService( null, null, null, null ), typeof( IAppUpgradeService ) );
            // The provider is created once here so the IMepsUnit registration below reads from
            // this same instance.
            var mepsUnitProvider = new MepsUnitProvider( null, null );
            resolver.RegisterConstant( mepsUnitProvider, typeof( IMepsUnitProvider ) );
            // The first resolution of IMepsUnit blocks until the provider's MepsUnit observable
            // yields a value. FirstAsync throws if that observable completes without one.
            resolver.RegisterLazySingleton(
                () => mepsUnitProvider.MepsUnit.FirstAsync().Wait(),
                typeof( IMepsUnit ) );
            resolver.RegisterLazySingleton( () => new JwpubInstallerService( null, null, null, null ), typeof( IJwpubInstallerService ) );
            resolver.RegisterLazySingleton( () => new BibleService( null, null ), typeof( IBibleService ) );
            resolver.RegisterLazySingleton( () => new ImageLocatorService( null, null, null, null, null, null ),
                                            typeof( IImageLocatorService ) );
            resolver.RegisterLazySingleton( () => new MediaInstallerService( null, null, null, null, null ), typeof( IMediaInstallerService ) );
            resolver.RegisterLazySingleton( () => new RenviniaMediator( null, null ), typeof( IRenviniaMediator ) );
            // One lazily built SideloadingService backs all four interfaces below. Each interface
            // resolves to the same instance, created by whichever of them is resolved first.
            var mediaSideloadingServiceLazy =
                new Lazy<SideloadingService>( () => new SideloadingService( null, null, null, null, null, null, null, null, null, null ) );
            resolver.RegisterLazySingleton( () => mediaSideloadingServiceLazy.Value, typeof( IMediaSideloader ) );
            resolver.RegisterLazySingleton( () => mediaSideloadingServiceLazy.Value, typeof( IMediaSideloadNotifier ) );
            resolver.RegisterLazySingleton( () => mediaSideloadingServiceLazy.Value, typeof( IImportedFileValidator ) );
            resolver.RegisterLazySingleton( () => mediaSideloadingServiceLazy.Value, typeof( IImportedFileInstaller ) );
            resolver.RegisterLazySingleton( () => new BackupRestoreService( null, null, null ), typeof( IBackupRestoreService ) );
            // Registers the existing DownloadManager.Current instance as it is, rather than a
            // factory.
            resolver.RegisterConstant( DownloadManager.Current, typeof( IDownloadManager ) );
            // Read eagerly, once; every client built below adds it as its User-Agent header.
            ProductInfoHeaderValue userAgent = CommonServiceLocator.ServiceLocator.Current.GetInstance<ProductInfoHeaderValue>();
            // The year-text client carries only the retry handler, with no endpoint fallback or
            // caching.
            var wolHttpClient = new HttpClientBuilder().AddHandler( new ConnectivityRetryHandler() ).Build();
            wolHttpClient.DefaultRequestHeaders.UserAgent.Add( userAgent );
            resolver.RegisterLazySingleton(
                () => new YearTextService( wolHttpClient,
                                           CommonServiceLocator.ServiceLocator.Current.GetInstance<Plugin.Settings.Abstractions.ISettings>() ),
                typeof( IYearTextService ) );
            // One builder per client, so the caching and authentication handlers sit only on the
            // clients they are added to.
            HttpClientBuilder JworgWebBuilder() =>
                new HttpClientBuilder().AddHandler( new ConnectivityRetryHandler() ).AddHandler( new EndpointFallbackHandler( null ) );
            // Shared by library installation, the remote image cache and the mediator client.
            var jworgApisClient = JworgWebBuilder().Build();
            jworgApisClient.DefaultRequestHeaders.UserAgent.Add( userAgent );
            resolver.RegisterLazySingleton(
                () => new LibraryInstallationService( jworgApisClient, null, null, null, null, null, null, null, null, null ),
                typeof( ILibraryInstallationService ) );
            resolver.RegisterLazySingleton(
                () => new RemoteImageCache( jworgApisClient, SqliteDbManager.Current, new System.IO.DirectoryInfo( RenviniaFileStorage.TilesFolderPath ), null ),
                typeof( IRemoteImageCache ) );
            // Mediator files go to a dedicated store on Android and to the data folder elsewhere.
            // The display density is read when the client is first resolved.
            resolver.RegisterLazySingleton( () => MediatorClient.Create(
                                                                        jworgApisClient,
                                                                        () => DefaultPubMediaDomain,
                                                                        Xamarin.Essentials.DeviceInfo.Platform == DevicePlatform.Android
                                                                            ? RenviniaFileStorage.AndroidMediatorStorePath
                                                                            : RenviniaFileStorage.DataFolderPath,
                                                                        DeviceDisplay.MainDisplayInfo.Density,
                                                                        new NoOpSignatureValidator()
                                                                       ),
                                            typeof( IMediatorClient ) );
            // Only pub-media requests get the caching handler, added after the retry and fallback
            // handlers.
            var jworgApisCachingClient = JworgWebBuilder().AddHandler( new CachingHandler( 5000000, 0.5 ) ).Build();
            jworgApisCachingClient.DefaultRequestHeaders.UserAgent.Add( userAgent );
            resolver.RegisterLazySingleton( () => PubMediaClient.Create( jworgApisCachingClient, () => DefaultPubMediaDomain ),
                                            typeof( IPubMediaClient ) );

            // This handler instance sits in the catalog client's pipeline and is also handed to
            // CatalogSelector as its ICatalogAuthenticator. Credentials set through the selector's
            // authentication request therefore apply to catalog requests.
            var signLanguageAuthenticationHandler = new CatalogAuthenticationHttpHandler();
            HttpClient signLanguageHttpClient = JworgWebBuilder().AddHandler( signLanguageAuthenticationHandler ).Build();
            signLanguageHttpClient.DefaultRequestHeaders.UserAgent.Add( userAgent );
            resolver.RegisterConstant( CatalogClient.CreateForSignLanguages( signLanguageHttpClient, SqliteDbManager.Current ),
                                       typeof( ICatalogClient ) );
            // The selector gets a plain client without the authentication handler, used for its
            // reachability probe, where a 401 still counts as reachable. Its constructor looks up
            // ICatalogClient and IAppPackage through ServiceLocator and starts a production
            // catalog switch right here, so both must be resolvable by this point.
            resolver.RegisterConstant( new CatalogSelector( signLanguageAuthenticationHandler, new HttpClientBuilder().Build() ),
                                       typeof( ICatalogSelector ) );
            resolver.RegisterLazySingleton( () => new GraphicsService(), typeof( IGraphicsService ) );
            resolver.RegisterLazySingleton( () => new CatalogAuthentication(), typeof( ICatalogAuthentication ) );

        }

        private sealed class NoOpSignatureValidator : ISignatureValidator {
            public bool IsSignatureValid(System.IO.Stream stream, string assetName) => true;
        }
    }
}
