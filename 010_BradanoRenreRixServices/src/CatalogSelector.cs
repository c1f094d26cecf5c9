/*
 * Chooses which publication catalog the app reads: production or one of the test catalogs. It
 * loads that catalog through the catalog client into a folder for its type and publishes the
 * active type. SwitchCatalog drives everything: it asks for credentials before a test-catalog
 * switch and seeds the production folder from a zipped database in the app package. When a
 * test-catalog load fails, it probes the draft server to choose between raising ConnectionFailed
 * and re-authenticating. The constructor starts a production switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services {
    internal sealed class CatalogSelector : ICatalogSelector {
        private const string DraftDomain = "https://catalog-draft.example";
        private const string ProductionCatalogUrl = "https://app.cdn.example/catalogs/publications";

        /// <summary>
        /// Gives the URL path segment for each test catalog; for example, Draft loads DraftDomain +
        /// "/dft/current/catalogs". Production has no entry because SwitchCatalog only looks here
        /// on its non-production branch.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogType, string> DraftCatalogNameFragments =
            new Dictionary<CatalogType, string>
                                                  {
                                             { CatalogType.Dev, "dev" },
                                             { CatalogType.DevStable, "stb" },
                                             { CatalogType.Draft, "dft" }
                                         };

        /// <summary>
        /// Names the subfolder of CatalogFolderPath for each type. The Production entry equals
        /// CatalogType.Production.ToString(), which EnsureProductionCatalog uses, so both address
        /// the same folder.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogType, string> CatalogFolderNames =
            new Dictionary<CatalogType, string>
                                                     {
                                                         { CatalogType.Production, "Production" },
                                                         { CatalogType.Dev, "Dev" },
                                                         { CatalogType.DevStable, "DevStable" },
                                                         { CatalogType.Draft, "Draft" }
                                                     };
        private readonly Subject<CatalogType> _connectionFailed = new Subject<CatalogType>();
        /// <summary>
        /// Authenticate waits on AuthenticationUpdated, so a pending switch only continues once
        /// some subscriber's handling leads to updated credentials.
        /// </summary>
        private readonly Subject<ICatalogAuthenticator> _authRequest = new Subject<ICatalogAuthenticator>();
        /// <summary>
        /// Starts at Production so subscribers get a value at once; it changes only after a catalog
        /// of the new type has been emitted.
        /// </summary>
        private readonly BehaviorSubject<CatalogType> _currentType =
            new BehaviorSubject<CatalogType>( CatalogType.Production );

        private readonly HttpClient _httpClient;
        private readonly ICatalogClient _catalogClient;
        private readonly ICatalogAuthenticator _authenticator;
        private readonly IAppPackage _appBundle;

        public CatalogSelector( ICatalogAuthenticator authenticator, HttpClient httpClient,
                                ICatalogClient catalogClient = null, IAppPackage applicationBundle = null ) {
            _authenticator = authenticator ?? throw new ArgumentNullException( nameof( authenticator ) );
            _httpClient = httpClient ?? throw new ArgumentNullException( nameof( httpClient ) );
            _catalogClient = catalogClient ?? ServiceLocator.Current.GetInstance<ICatalogClient>();
            _appBundle = applicationBundle ?? ServiceLocator.Current.GetInstance<IAppPackage>();
            ConnectionFailed = _connectionFailed.AsObservable();
            AuthenticationRequest = _authRequest.AsObservable();
            CurrentCatalogType = _currentType.AsObservable();
            // Kicks off the initial production load. Take(1) ends the subscription after the first
            // catalog, and the empty error handler keeps a failed load from surfacing as an
            // unhandled error.
            SwitchCatalog( CatalogType.Production ).Take( 1 ).Subscribe( _ => { }, _ => { } );
        }

        public IObservable<CatalogType> ConnectionFailed { get; }

        public IObservable<CatalogType> CurrentCatalogType { get; }

        public IObservable<ICatalogAuthenticator> AuthenticationRequest { get; }

        /// <summary>
        /// Sends a HEAD request to DraftDomain through the offline-mode gate. A null result is
        /// filtered out, and DefaultIfEmpty turns the empty sequence into false; exceptions also
        /// give false. A 401 counts as reachable because the server answered.
        /// </summary>
        public IObservable<bool> IsTestCatalogServerReachable() =>
            Observable.FromAsync( () => GatekeeperClientExtensions.GatekeeperAsync( null )
                                                   .GetResultOrDefaultAsync( () => _httpClient.SendAsync( new HttpRequestMessage( HttpMethod.Head, new Uri( DraftDomain ) ) ),
                                                                             new[] { "offline_mode_gate_locked" } ) )
                      .Where( result => result != null )
                      .Select( result => result.IsSuccessStatusCode || result.StatusCode == HttpStatusCode.Unauthorized )
                      .Catch( ( Exception ex ) => Observable.Return( false ) )
                      .DefaultIfEmpty( false );

        /// <summary>
        /// Defer reads CredentialsSet at subscription time, not when the observable is built. For
        /// example, Dev with no credentials first waits for Authenticate, then loads
        /// ".../dev/current/catalogs" into a Dev folder, creating it if needed.
        /// </summary>
        public IObservable<ICatalog> SwitchCatalog( CatalogType catalogType ) =>
            Observable.Defer( () =>
                    catalogType != CatalogType.Production && !_authenticator.CredentialsSet
                        ? Authenticate()
                        : Observable.Return( Unit.Default ) )
                      .SelectMany( _ =>
                          catalogType == CatalogType.Production ? EnsureProductionCatalog() : Observable.Return( Unit.Default ) )
                      .SelectMany( _ =>
                          _catalogClient.LoadCatalog( new Uri( catalogType == CatalogType.Production
                                                                   ? ProductionCatalogUrl
                                                                   : $"{DraftDomain}/{DraftCatalogNameFragments[catalogType]}/current/catalogs" ),
                           Directory.CreateDirectory( Path.Combine( RenviniaFileStorage.CatalogFolderPath,
                                                                    CatalogFolderNames[catalogType] ) ),
                           Enumerable.Empty<PublicationAddendum>(),
                           ( __, ___ ) => true ) )
                      .Catch( ( Exception ex ) => {
                           if( catalogType == CatalogType.Production ) {
                               throw ex;
                           }

                           // For test catalogs, a failure may come from the network or from
                           // credentials, so the probe decides which.
                           return IsTestCatalogServerReachable().SelectMany( reachable => {
                               if( !reachable ) {
                                   _connectionFailed.OnNext( catalogType );
                                   return Observable.Empty<ICatalog>();
                               }

                               // With the server reachable, the switch asks for fresh credentials
                               // and retries the whole switch; a further failure goes through this
                               // same handling again.
                               return Authenticate().SelectMany( _ => SwitchCatalog( catalogType ) );
                           } );
                       } )
                      .Do( _ => _currentType.OnNext( catalogType ) );

        private IObservable<Unit> Authenticate() {
            // Replay(1) with Connect before raising the request catches an update that fires
            // synchronously inside _authRequest.OnNext. Take(1) completes the sequence after the
            // first update.
            IConnectableObservable<Unit> obs = _authenticator.AuthenticationUpdated.Take( 1 ).Replay( 1 );
            obs.Connect();
            _authRequest.OnNext( _authenticator );
            return obs;
        }

        /// <summary>
        /// Folder checks and cleanup run when this method is called, while the extraction runs only
        /// on subscription.
        /// </summary>
        private IObservable<Unit> EnsureProductionCatalog() {
            var destinationFolder =
                new DirectoryInfo( Path.Combine( RenviniaFileStorage.CatalogFolderPath, CatalogType.Production.ToString() ) );
            if( destinationFolder.Exists ) {
                // catalog.db appears only after a complete extraction (see the rename below), so
                // its presence means the folder is ready.
                FileInfo dbFile = destinationFolder.EnumerateFiles().FirstOrDefault( file => file.Name == "catalog.db" );
                if( dbFile != null ) {
                    return Observable.Return( Unit.Default );
                }

                // Anything else left in the folder, such as an unfinished catalog.db.tmp, is
                // removed before extracting.
                foreach( DirectoryInfo directoryInfo in destinationFolder.EnumerateDirectories() ) {
                    directoryInfo.Delete( true );
                }

                foreach( FileInfo fileInfo in destinationFolder.EnumerateFiles() ) {
                    fileInfo.Delete();
                }

                destinationFolder.Refresh();
            }
            else {
                destinationFolder.Create();
            }

            return Observable.FromAsync( async() => {
                using Stream fileStream = await _appBundle.OpenAppPackageFile( Path.Combine( "Catalog", "catalog.db.zip" ) ).ConfigureAwait( false );
                string tempPath = Path.Combine( destinationFolder.FullName, "catalog.db.tmp" );
                using FileStream diskFileStream = File.Create( tempPath );
                using var archive = new ZipArchive( fileStream );
                using Stream unzippedEntryStream = archive.Entries.First().Open();
                unzippedEntryStream.CopyTo( diskFileStream );
                // Closes the temp file before renaming it; the later using disposal then does
                // nothing.
                diskFileStream.Dispose();
                // Renaming last means an interrupted extraction leaves only the .tmp file, which
                // the next call deletes.
                File.Move( tempPath, Path.Combine( destinationFolder.FullName, "catalog.db" ) );
                return Unit.Default;
            } );
        }
    }
}
