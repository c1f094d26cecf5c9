/*
 * Integration tests of the app's services, wired by the app's own dependency setup and started
 * once per process through AppServices. Tests reach local HTTP servers through
 * AndroidDevice.HostMap or HttpTests.MapHost, resolve services from the locator, and wait on
 * observables converted to tasks and bounded by Wait. AppServices.Start swaps in Presenter for the
 * app's lifecycle and page services and returns it, so a test can await the TaskCompletionSources
 * that Presenter completes when the app would show a table of contents or the media sideload
 * dialog. DownloadsInFlight takes the place of the download manager for a test that builds
 * LibraryInstallationService directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Splat;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Mediator;
using Bradano.Meps.PubMedia;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Display;
using Bradano.RenreRix.Services.Images;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.MepsUnit;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.Services.YearText;
using Android.App;
using Xunit;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Tests
{
    [Collection("Network")]
    public class ServicesTests
    {
        /// <summary>
        /// Upper bound for each awaited service result; past it WaitAsync throws a
        /// TimeoutException, so a stuck observable fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private static readonly DateTimeOffset Released = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);

        [Fact]
        public void TheRegistrarsTogetherResolveEveryServiceTheAppAsksFor()
        {
            AppServices.Start();
            var asked = new[]
            {
                typeof(IFileStorage), typeof(IAppPackage), typeof(IPreferences), typeof(ProductInfoHeaderValue), typeof(IDeviceInfo),
                typeof(IMepsUnitProvider), typeof(IMepsUnit), typeof(IPublicationCollection), typeof(IMediaCollection), typeof(IPopularityContest),
                typeof(IAppInstallationService), typeof(IAppUpgradeService), typeof(IJwpubInstallerService), typeof(IBibleService),
                typeof(IImageLocatorService), typeof(IMediaInstallerService), typeof(IRenviniaMediator), typeof(IMediaSideloader),
                typeof(IMediaSideloadNotifier), typeof(IImportedFileValidator), typeof(IImportedFileInstaller), typeof(IBackupRestoreService),
                typeof(IDownloadManager), typeof(IYearTextService), typeof(ILibraryInstallationService), typeof(IRemoteImageCache),
                typeof(IMediatorClient), typeof(IPubMediaClient), typeof(ICatalogClient), typeof(ICatalogSelector), typeof(IGraphicsService),
                typeof(ICatalogAuthentication),
            };

            // Every asked-for type must resolve to an instance of itself; both sideload interfaces
            // must give the same object, and an unregistered type must make the locator throw
            // ActivationException rather than return null.
            Assert.All(asked, type => Assert.IsAssignableFrom(type, ServiceLocator.Current.GetInstance(type)));
            Assert.Same(ServiceLocator.Current.GetInstance<IMediaSideloader>(), ServiceLocator.Current.GetInstance<IMediaSideloadNotifier>());
            Assert.Throws<ActivationException>(() => ServiceLocator.Current.GetInstance<IComparable>());
        }

        [Fact]
        public async Task TheBundledCatalogIsTheProductionCatalogOnFirstStart()
        {
            AppServices.Start();

            // CurrentCatalog is an observable, so FirstAsync takes its first value and the task
            // form lets Wait bound it.
            var catalog = await AppServices.Get<ICatalogClient>().CurrentCatalog.FirstAsync().ToTask().WaitAsync(Wait);

            // On first start the current catalog is expected at Production/catalog.db in the
            // catalog folder, selected as the Production type and holding no languages.
            Assert.True(File.Exists(Path.Combine(RenviniaFileStorage.CatalogFolderPath, "Production", "catalog.db")));
            Assert.Equal(CatalogType.Production, await AppServices.Get<ICatalogSelector>().CurrentCatalogType.FirstAsync());
            Assert.Empty(await catalog.Languages.FirstAsync());
        }

        [Fact]
        public async Task APublicationAndAVideoAreDownloadedAndInstalled()
        {
            AppServices.Start();
            var jwpub = File.ReadAllBytes(MepsLayerTests.MakeJwpub("bh", 2, "Book", Released, ""));
            var video = MediaMetadataTests.Mp4("isom", 600, 600, 426, 240, "Song 1");
            using var server = new LocalServer(async (context, n) =>
            {
                // Answers by extension: paths ending in .jwpub get the publication bytes, and
                // every other path gets the video.
                var isPublication = context.Request.Url.AbsolutePath.EndsWith(".jwpub");
                var body = isPublication ? jwpub : video;
                // The publication's server names no length when asked for the head only.
                if (!(isPublication && context.Request.HttpMethod == "HEAD"))
                {
                    context.Response.ContentLength64 = body.Length;
                }

                // HEAD requests get headers only.
                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }

                context.Response.Close();
            });
            // MapHost gives a host name that the HTTP mapping sends to the local server, so the
            // https URLs below reach it.
            var host = HttpTests.MapHost(server.BaseUri);
            var library = AppServices.Get<ILibraryInstallationService>();
            var publicationKey = new PublicationKey(0, "bh", 0);
            var videoKey = new MediaKey.Builder { KeySymbol = "pkon", MepsLanguage = 0, Track = 1, MediaType = MediaType.Video }.Build();

            // Subscribing before enqueueing means no status update is missed; only final states
            // for the two keys are kept, and the list completes after two, in whichever order they
            // finish.
            var finished = library.InstallationStatusUpdates
                .Where(update => update.Request.ItemKey == publicationKey.ToString() || update.Request.ItemKey == videoKey.ToString())
                .Where(update => update.Status == InstallationStatus.Installed || update.Status == InstallationStatus.Failed)
                .Take(2).ToList().ToTask();
            // The publication request carries only its URL, while the video request carries
            // metadata including its byte size and frame height.
            await library.EnqueueInstallationAsync(new InstallationRequest(publicationKey.ToString(), InstallationItem.Publication, new Uri($"https://{host}/bh_E.jwpub")));
            await library.EnqueueInstallationAsync(new InstallationRequest(videoKey.ToString(),
                new VideoMetadata { Title = "Song 1", DownloadUrl = $"https://{host}/pkon_E_01_r240P.mp4", Source = MediaSource.Mediator, FileSize = video.Length, FrameHeight = 240 }));
            var updates = await finished.WaitAsync(Wait);

            Assert.All(updates, update => Assert.Equal(InstallationStatus.Installed, update.Status));
            // The publication's card is picked out by item type, and its title is the one
            // MakeJwpub gives symbol bh.
            var publication = updates.Single(update => update.Request.ItemType == InstallationItem.Publication).PublicationCard;
            Assert.Equal("Title bh", publication.Title);
            Assert.NotNull(await AppServices.Get<IPublicationCollection>().GetPublicationCardAsync(publicationKey));
            var card = await AppServices.Get<IMediaCollection>().GetMediaCardAsync(videoKey);
            // The installed file holds exactly the served bytes and sits in a folder named by
            // symbol and language.
            Assert.Equal(video, File.ReadAllBytes(card.FilePath));
            Assert.Equal("pkon_E", Path.GetFileName(Path.GetDirectoryName(card.FilePath)));
            // Once installed, no file is left in the publications' Pending folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(RenviniaFileStorage.PublicationsFolderPath, "Pending")));
        }

        [Fact]
        public async Task AnUpdateThatDoesNotFitKeepsTheInstalledMedia()
        {
            AppServices.Start();
            var storage = AppServices.Get<IFileStorage>();
            var media = AppServices.Get<IMediaCollection>();
            var key = new MediaKey.Builder { KeySymbol = "nwtsty", MepsLanguage = 0, Track = 1, MediaType = MediaType.Video }.Build();
            var old = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nwtsty_E_01_r240P.mp4");
            File.WriteAllBytes(old, new byte[] { 1 });
            await media.RegisterMediaAsync(key, new VideoMetadata { Title = "Old", Source = MediaSource.JwPubMedia }, await storage.GetFile(old));
            var huge = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nwtsty_E_01_r720P.mp4");
            using (var stream = File.Create(huge))
                stream.SetLength(1L << 42); // sparse, 4 TB

            // InstallAsync must detect the missing space before it touches the installed media:
            // after the exception, the card still reads Old and the old file is still there.
            var update = await storage.GetFile(huge);
            await Assert.ThrowsAsync<Bradano.RenreRix.Core.IO.InsufficientDiskSpaceException>(() =>
                AppServices.Get<IMediaInstallerService>().InstallAsync(key, new VideoMetadata { Title = "New", Source = MediaSource.JwPubMedia }, update));
            Assert.Equal("Old", (await media.GetMediaCardAsync(key))?.Title);
            Assert.True(File.Exists(old));
            File.Delete(huge);
        }

        [Fact]
        public async Task AStartKeepsTheFilesOfDownloadsStillInFlight()
        {
            AppServices.Start();
            // A 10-byte file in the media Pending folder, named like the download the fake manager
            // reports.
            var inFlight = Path.Combine(Directory.CreateDirectory(Path.Combine(RenviniaFileStorage.MediaFolderPath, "Pending")).FullName, "inflight_E_1_r240P.mp4");
            File.WriteAllBytes(inFlight, new byte[10]);

            // Built directly with DownloadsInFlight, so the scan of the previous session sees that
            // URL as a download still in flight.
            var library = new LibraryInstallationService(new System.Net.Http.HttpClient(), new DownloadsInFlight(new Uri("https://x.example/inflight_E_1_r240P.mp4")));
            await library.DiscoveringInstallationArtifactsFromPreviousSession.WaitAsync(Wait);
            // The extra second gives any cleanup that follows the discovery time to run before the
            // file is checked.
            await Task.Delay(1000);

            Assert.True(File.Exists(inFlight));
            File.Delete(inFlight);
        }

        [Fact]
        public async Task APublicationAndItsVideoAreSideloaded()
        {
            var presenter = AppServices.Start();
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The publication lists a video for symbol lfb, track 1, through its Multimedia and
            // DocumentMultimedia rows, and the sideloaded card is expected to have Jwpub as its
            // source.
            var jwpub = MepsLayerTests.MakeJwpub("lfb", 2, "Book", Released,
                "INSERT INTO Document VALUES (1, 1102016801, 0, 1, 'Lesson 1', 'Lesson 1', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES (1, 2, 2, 'lfb_E_01.mp4', 'Lesson 1', 'lfb', 1, 0);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, 1, NULL);");
            var video = Path.Combine(folder, "lfb_E_01_r720P.mp4");
            // A timescale of 600 with a duration of 30 × 600 = 18000 units gives the 30 s that the
            // card's Duration is checked against.
            File.WriteAllBytes(video, MediaMetadataTests.Mp4("isom", 600, 30 * 600, 1280, 720, "Lesson 1"));
            var storage = AppServices.Get<IFileStorage>();

            // Both files go in one batch: the publication leads Presenter to show its table of
            // contents, and the video reaches ShowSideloadMediaDialogAsync.
            AppServices.Get<ISideloadAggregatorService>().Post(new List<IFile> { await storage.GetFile(jwpub), await storage.GetFile(video) }, SideloadSource.Application);

            Assert.Equal("Title lfb", (await presenter.TocShown.Task.WaitAsync(Wait)).Title);
            var sideload = Assert.Single(await presenter.MediaSideloaded.Task.WaitAsync(Wait));
            Assert.Equal(MediaSideloadAttemptResult.SuccessfullySideloaded, sideload.MediaSideloadAttemptResult);
            var key = new MediaKey.Builder { KeySymbol = "lfb", MepsLanguage = 0, Track = 1, MediaType = MediaType.Video }.Build();
            var card = await AppServices.Get<IMediaCollection>().GetMediaCardAsync(key);
            Assert.Equal((MediaSource.Jwpub, TimeSpan.FromSeconds(30)), (card.Source, card.Duration));
            Assert.True(File.Exists(card.FilePath));
        }

        [Fact]
        public async Task TheYearTextIsFetchedWithoutItsLinksAndKeptForOffline()
        {
            AppServices.Start();
            var server = new LocalServer((context, n) => LocalServer.WriteAsync(context, "{\"content\": \"<p>Be <a href='/x'>joyful</a></p>\"}"));
            AndroidDevice.HostMap["online-library.example"] = server.BaseUri;
            var english = AppServices.Get<IMepsUnit>().GetLanguage("E");
            var yearText = AppServices.Get<IYearTextService>();
            try
            {
                // Links are removed but their text is kept: <a href='/x'>joyful</a> becomes
                // joyful.
                Assert.Equal("<p>Be joyful</p>", (await yearText.GetYearTextAsync(2024, english)).Markup);
                server.Dispose();
                // The server is gone by now, so this 2024 result comes from what was kept; 2023
                // was never fetched, so its markup is null.
                Assert.Equal("<p>Be joyful</p>", (await yearText.GetYearTextAsync(2024, english)).Markup);
                Assert.Null((await yearText.GetYearTextAsync(2023, english)).Markup);
            }
            finally
            {
                server.Dispose();
                // The mapping is removed so later tests in the process do not reach the disposed
                // server.
                AndroidDevice.HostMap.TryRemove("online-library.example", out _);
            }
        }

        [Fact]
        public async Task TheMediatorDownloadsALanguageWhenItsMediaIsFirstAskedForAndTakesAFileAlreadyOnDisk()
        {
            AppServices.Start();
            using var server = new LocalServer(MediatorTests.Answer);
            AndroidDevice.HostMap["app.cdn.example"] = server.BaseUri;
            try
            {
                var english = AppServices.Get<IMepsUnit>().GetLanguage("E");
                // Asking for English convention releases makes the mediator download the
                // language's catalog from the mapped host; day 1 holds only cr 1.
                var releases = await AppServices.Get<IRenviniaMediator>().GetConventionReleases(english, 1).ToTask().WaitAsync(Wait);

                Assert.Equal("cr 1", Assert.Single(releases).Title);
                Assert.Equal(new[] { 1, 12 }, await AppServices.Get<IRenviniaMediator>().GetConventionReleaseDays(english).ToTask());
                // A category the language's catalog lacks gives no items.
                Assert.Empty(await AppServices.Get<IRenviniaMediator>().GetTeachingToolbox(english).ToTask());

                // A video file already in the media folder is taken for its mediator item.
                var unit = AppServices.Get<IMepsUnit>();
                var item = AppServices.Get<IMediatorClient>().FindLocalMediaItem(Bradano.Meps.Mediator.Entity.MediaType.Video, "E", "ivt", null, null, 1);
                var location = (await AppServices.Get<IFileStorage>().GetAvailableStorageLocations(FileStorageLibrary.RenreRixMediaFiles).FirstAsync()).First();
                var folder = Directory.CreateDirectory(Path.Combine(location.Path, "RenreRix")).FullName;
                // The file is named for symbol ivt, language E and track 1, and its 1800 units at
                // a timescale of 600 give 3 s.
                File.WriteAllBytes(Path.Combine(folder, "ivt_E_1_r240P.m4v"), MediaMetadataTests.Mp4("isom", 600, 1800, 426, 240, "ivt 1"));
                // The file on disk is found for the mediator item and registered, after which a
                // card exists for ivt under English's language id.
                var found = await AppServices.Get<IMediaSideloader>().FindMediatorMultimediaFileAsync(item.ToMediaKey(unit), item).WaitAsync(Wait);
                Assert.Equal(MediaSideloadAttemptResult.SuccessfullySideloaded, found.MediaSideloadAttemptResult);
                var key = new MediaKey.Builder { KeySymbol = "ivt", MepsLanguage = (int)english.Id, Track = 1, MediaType = MediaType.Video }.Build();
                Assert.NotNull(await AppServices.Get<IMediaCollection>().GetMediaCardAsync(key));
            }
            finally
            {
                AndroidDevice.HostMap.TryRemove("app.cdn.example", out _);
            }
        }

        [Fact]
        public async Task ARemoteImageIsCachedByItsName()
        {
            AppServices.Start();
            var image = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
            var server = new LocalServer(async (context, n) =>
            {
                await context.Response.OutputStream.WriteAsync(image);
                context.Response.Close();
            });
            // A fresh file name for every run keeps a tile cached earlier from satisfying the
            // first fetch.
            var uri = new Uri($"https://{HttpTests.MapHost(server.BaseUri)}/assets/tile_{Guid.NewGuid():N}.jpg");
            var cache = AppServices.Get<IRemoteImageCache>();

            var path = await cache.FetchImage(uri).ToTask().WaitAsync(Wait);
            // With the server disposed, the second fetch can succeed only from the cache.
            server.Dispose();

            // The image is stored in the tiles folder under the file name from the URL's path.
            Assert.Equal(Path.Combine(RenviniaFileStorage.TilesFolderPath, Path.GetFileName(uri.AbsolutePath)), path);
            Assert.Equal(image, File.ReadAllBytes(path));
            Assert.Equal(path, await cache.FetchImage(uri).ToTask().WaitAsync(Wait));
        }

        [Fact]
        public async Task AnUpgradeFromAnOldBuildRunsItsSteps()
        {
            AppServices.Start();
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ivtg_E_00_r240P.mp4");
            File.WriteAllBytes(file, new byte[] { 1 });
            // trackZero is kept as a builder, so setting Track later turns the same key into track
            // -1 for the lookup.
            var trackZero = new MediaKey.Builder { KeySymbol = "ivtg", MepsLanguage = 0, Track = 0, MediaType = MediaType.Video };
            var media = AppServices.Get<IMediaCollection>();
            await media.RegisterMediaAsync(trackZero, new VideoMetadata { Title = "Teach", Source = MediaSource.Mediator }, await AppServices.Get<IFileStorage>().GetFile(file));
            var imageCache = Directory.CreateDirectory(Path.Combine(RenviniaFileStorage.DataFolderPath, "..", "ImageLoaderCache")).FullName;

            // After this call, the card registered with track 0 is found under track -1, and the
            // ImageLoaderCache folder beside the data folder is gone.
            await AppServices.Get<IAppInstallationService>().OnAppInstalledAsync(40000, 200000);

            trackZero.Track = -1;
            Assert.Equal("Teach", (await media.GetMediaCardAsync(trackZero)).Title);
            Assert.False(Directory.Exists(imageCache));
        }

        [Fact]
        public void TheStateMachineRunsEachActionOnceOnReachingItsState()
        {
            // Trace: "queued" is registered before ready and runs when init reaches ready; "late"
            // is registered while already in ready and runs at once; going through onboard and
            // reset back into ready runs neither again, so each runs only once.
            var machine = new ReactiveStateMachine<string, string>("start");
            machine.Configure("start").Permit("init", "ready");
            machine.Configure("ready").Permit("onboard", "onboarded");
            machine.Configure("onboarded").Permit("reset", "ready");
            var runs = new List<string>();

            machine.RunAtState("ready", () => runs.Add("queued"));
            Assert.Empty(runs);
            machine.Fire("init");
            machine.RunAtState("ready", () => runs.Add("late"));
            machine.Fire("onboard");
            machine.Fire("reset");

            Assert.Equal(new[] { "queued", "late" }, runs);
        }
    }

    /// <summary>
    /// The app's services wired by AppDependencies.Initialize, once per test run; the presenter
    /// stands in for the App's pages.
    /// </summary>
    internal static class AppServices
    {
        /// <summary>
        /// ExecutionAndPublication lets a single thread build the services while the others wait
        /// for it, so tests running at once share one container.
        /// </summary>
        private static readonly Lazy<Presenter> Started = new Lazy<Presenter>(() =>
        {
            Forms.AppDependencies.SetLocatorProvider();
            Forms.AppDependencies.Initialize();
            // The event aggregator is made on the UI thread, as the App's pages first ask for it on the device, so its UI thread subscribers run there.
            Android.App.AndroidDevice.MainThread.Send(_ => Get<Prism.Events.IEventAggregator>(), null);
            var resolver = Locator.CurrentMutable;
            var presenter = new Presenter();
            // These are registered after Initialize, and Splat resolves the most recent
            // registration, so the presenter takes the place of the app's own services.
            resolver.RegisterConstant<IAppLifecycleService>(presenter);
            resolver.RegisterConstant<IViewPresentationService>(presenter);
            // Sideload results become the enum name, followed by the file name when one is given.
            resolver.RegisterLazySingleton<IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>>(() => new ResultNames());
            return presenter;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static Presenter Start() => Started.Value;

        /// <summary>
        /// A type with no registration makes this throw ActivationException.
        /// </summary>
        internal static T Get<T>() => ServiceLocator.Current.GetInstance<T>();

        private sealed class ResultNames : IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>
        {
            public string Resolve(MediaSideloadAttemptResult resolveFrom) => resolveFrom.ToString();

            public string Resolve(MediaSideloadAttemptResult resolveFrom, FilenameInfo param) => $"{resolveFrom} {param.Filename}";
        }
    }

    /// <summary>A download manager still holding the downloads given, as after a restart.</summary>
    internal sealed class DownloadsInFlight : IDownloadManager
    {
        private readonly Uri[] _sources;

        public DownloadsInFlight(params Uri[] sources) => _sources = sources;

        /// <summary>
        /// Every source is reported with a null description.
        /// </summary>
        public Task<IEnumerable<(Uri Uri, string Description)>> GetCurrentRequests() =>
            Task.FromResult(_sources.Select(source => (source, (string)null)));

        /// <summary>
        /// Never emits, so nothing reports progress on the downloads it holds.
        /// </summary>
        public IObservable<DownloadProgress> WhenAnyUpdated() => Observable.Never<DownloadProgress>();
        /// <summary>
        /// Any call beyond listing the current requests and their updates throws, so a test notices
        /// if the service asks for more.
        /// </summary>
        public Task Cancel(Uri source) => throw new NotSupportedException();
        public Task Cancel(Func<string, bool> findDescription) => throw new NotSupportedException();
        public Task CancelAll() => throw new NotSupportedException();
        public Task Enqueue(Uri source, Uri destination, string description = null, bool canUseMeteredConnection = false,
            HttpHeaderValueCollection<ProductInfoHeaderValue> userAgent = null, AuthenticationHeaderValue authorization = null) => throw new NotSupportedException();
        public Task<bool> IsWithDownloadManager(Uri source) => throw new NotSupportedException();
        public Task<bool> IsWithDownloadManager(Func<string, bool> findDescription) => throw new NotSupportedException();
        public IObservable<DownloadProgress> WhenUpdated(Uri source) => throw new NotSupportedException();
        public IObservable<DownloadProgress> WhenUpdated(Func<string, bool> findDescription) => throw new NotSupportedException();
    }

    /// <summary>
    /// Stands in for the App's lifecycle and pages: onboarding is complete, a confirmation is
    /// accepted and the sideload dialog processes its files as the dialog's view model does.
    /// </summary>
    internal sealed class Presenter : IAppLifecycleService, IViewPresentationService
    {
        /// <summary>
        /// Each result is set with TrySetResult, so only the first call counts and later ones are
        /// ignored.
        /// </summary>
        public TaskCompletionSource<IPublicationCard> TocShown { get; } = new TaskCompletionSource<IPublicationCard>();

        public TaskCompletionSource<IList<MediaSideload>> MediaSideloaded { get; } = new TaskCompletionSource<IList<MediaSideload>>();

        public bool WasOpenedNonAutonomously => false;
        public AppLifecycleState LifecycleState => AppLifecycleState.Running;
        /// <summary>
        /// Emits at once, so anything waiting for onboarding goes ahead immediately.
        /// </summary>
        public IObservable<Unit> OnboardingComplete => Observable.Return(Unit.Default);
        public IObservable<Unit> OnAppForegrounding => Observable.Never<Unit>();
        public IObservable<Unit> OnAppEnteredBackground => Observable.Never<Unit>();
        public Task OpenPersonalNotes() => Task.CompletedTask;
        public Task OpenSharedNote(string documentId) => Task.CompletedTask;

        /// <summary>
        /// Every restore is confirmed.
        /// </summary>
        public Task<bool> ShowRestoreConfirmDialogAsync(ValidationResponse response) => Task.FromResult(true);
        public Task ShowRestoreResultDialogAsync(bool success) => Task.CompletedTask;
        public Task ShowWrongFileDialogAsync() => Task.CompletedTask;
        public Task ShowInstallationFailedDialogAsync() => Task.CompletedTask;
        public Task ShowNotNewerThanPreviouslyInstalledDialog(string title) => Task.CompletedTask;

        public Task ShowPublicationTocAsync(IPublicationCard pubCard)
        {
            TocShown.TrySetResult(pubCard);
            return Task.CompletedTask;
        }

        public async Task ShowSideloadMediaDialogAsync(List<IFile> mediaFiles)
        {
            // ToList waits until ProcessAsync completes and gathers its results; the token source
            // is never cancelled.
            var results = await AppServices.Get<IMediaSideloader>().ProcessAsync(mediaFiles, new CancellationTokenSource()).ToList();
            MediaSideloaded.TrySetResult(results);
        }
    }
}
