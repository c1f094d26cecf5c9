/*
 * Builds the view model for one media tile in a table-of-contents grid, either a Bible chapter
 * video or a song-book document, and wires its commands to playback, playlist and installation
 * services. Instances come only from the static factories. Each factory calls the private
 * constructor and then attaches the Play and AddToPlaylist pipelines, because those need the Bible
 * and chapter, or the publication and document, which the constructor never receives. The
 * constructor sets up Select, the More menu with a Delete entry that follows the visual state, and
 * a filter that picks which installation updates apply to this item. Each Play or AddToPlaylist
 * emission runs an async step that uses the installed media card when one exists and otherwise
 * falls back to streaming. The resulting player or playlist selector goes out through private
 * subjects that are exposed as INavigateTo observables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using Splat;
using Validation;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Views.Library.NextGen.TocGrid;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Userdata = Bradano.Meps.RenreRix.Userdata;
using Jwpub = Bradano.Meps.Jwpub;
using MepsUnit = Bradano.Meps.MepsUnit;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    /// <summary>
    /// Sealed, with a private constructor, so every instance comes from one of the Create
    /// factories; an instance made any other way would have Play and AddToPlaylist commands that do
    /// nothing.
    /// </summary>
    public sealed class LibraryMediaTocGridItemViewModel : LibraryItemViewModelBase,
        ILibraryMediaItemViewModel,
        IGatekeeperClient,
        IDialogInteractionViewModel,
        INavigateTo<IPlayerViewModel>,
        INavigateTo<IPlaylistSelectorViewModel>,
        IShowStreamOrDownloadCoachingTip
    {
        /// <summary>
        /// Used only by NavigateToPlayer, to record a navigation against this item's MediaKey after
        /// the player has been pushed.
        /// </summary>
        private readonly IPopularityContest _popularityContest;

        /// <summary>
        /// Receives each player view model produced by the Play pipeline; it is exposed read-only
        /// through the explicit INavigateTo&lt;IPlayerViewModel&gt; implementation so outside code
        /// cannot push into it.
        /// </summary>
        private readonly Subject<IPlayerViewModel> _navigateToVideoPlayerSubject =
            new Subject<IPlayerViewModel>();

        /// <summary>
        /// Receives the playlist selector produced by the AddToPlaylist pipeline, only when the
        /// selector is not null, and is exposed read-only through
        /// INavigateTo&lt;IPlaylistSelectorViewModel&gt;.
        /// </summary>
        private readonly Subject<IPlaylistSelectorViewModel> _navigateToPlaylistSelectorSubject =
            new Subject<IPlaylistSelectorViewModel>();

        /// <summary>
        /// libraryMediaItem and multimedia are not null-checked here: a null library item marks an
        /// uncataloged remote item, and the Select command below switches on exactly that to decide
        /// whether to work from the multimedia entity or from the library item.
        /// </summary>
        private LibraryMediaTocGridItemViewModel(
            ILibraryMediaItem libraryMediaItem,
            Jwpub.Entity.Multimedia multimedia,
            string title,
            MediaKey mediaKey,
            LibraryItemLogicalState initialState,
            IMediaSideloader mediaSideloader,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            IConnectivity connectivity,
            ICoachingTipCoordinator coachingTipCoordinator,
            IPopularityContest popularityContest)
            : base(initialState)
        {
            Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));

            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Requires.NotNull(connectivity, nameof(connectivity));
            Requires.NotNull(coachingTipCoordinator, nameof(coachingTipCoordinator));
            Requires.NotNull(popularityContest, nameof(popularityContest));

            _popularityContest = popularityContest;

            LibraryItem = libraryMediaItem;
            Title = title;
            MediaKey = mediaKey;

            // The command only emits Unit; the factory subscribes to it to build and navigate to a
            // player. Its can-execute comes from the base state machine, so Play is disabled in
            // states the machine rules out.
            Play = ReactiveCommand.Create<Unit, Unit>(
                (Unit _) => Unit.Default,
                StateMachine.GetPlayCanExecute());

            // No can-execute observable, so this is always enabled; it is private and reached only
            // through the More menu's AddToPlaylist option, and the factory supplies the real
            // work.
            AddToPlaylist = ReactiveCommand.Create<Unit, Unit>(
                (Unit _) => Unit.Default);

            // The choice is fixed at construction: with no library item, select and import run
            // from the multimedia entity and pass a null item to ImportFileAsync; otherwise they
            // use the library item and pass null multimedia.
            Select = libraryMediaItem is null
                ? ReactiveCommand.CreateFromTask(
                    () =>
                    {
                        // Choosing an uninstalled tile counts as acknowledging the
                        // stream-or-download coaching tip from the grid, so that tip is marked
                        // before the select flow starts.
                        if (StateMachine.State == LibraryItemLogicalState.Uninstalled)
                        {
                            coachingTipCoordinator.Acknowledge(
                                CoachingTipTrigger.AutoStreamOrDownloadFromGrid);
                        }

                        // The last argument is a deferred import step that SelectAsync can call;
                        // it is passed as a lambda so nothing is imported unless the select flow
                        // asks for it.
                        return this.SelectAsync(
                            multimedia,
                            StateMachine,
                            pubMediaClient,
                            libraryInstallationService,
                            connectivity,
                            eventAggregator,
                            mepsUnit,
                            () =>
                            {
                                return this.ImportFileAsync(
                                    mepsUnit,
                                    StateMachine,
                                    mediaSideloader,
                                    null,
                                    multimedia);
                            });
                    },
                    StateMachine.GetSelectCanExecute())
                : ReactiveCommand.CreateFromTask(
                    () =>
                    {
                        if (StateMachine.State == LibraryItemLogicalState.Uninstalled)
                        {
                            coachingTipCoordinator.Acknowledge(
                                CoachingTipTrigger.AutoStreamOrDownloadFromGrid);
                        }

                        // LibraryMediaItem casts LibraryItem at call time, so this branch works
                        // from whatever library item the view model holds when Select runs.
                        return this.SelectAsync(
                            this.LibraryMediaItem,
                            StateMachine,
                            pubMediaClient,
                            libraryInstallationService,
                            connectivity,
                            eventAggregator,
                            mepsUnit,
                            () => this.ImportFileAsync(mepsUnit, StateMachine, mediaSideloader, this.LibraryMediaItem, null));
                    },
                    StateMachine.GetSelectCanExecute());

            // Without this subscription, an exception thrown by the select task would surface
            // through ThrownExceptions unobserved; here it is only logged.
            Select
                .ThrownExceptions
                .Subscribe(ex => this.Log().Error(ex, "Error encountered on Select"));

            // AddToPlaylist is the only fixed option. The same list instance is exposed as
            // MoreMenuOptions and changed in place below, so readers see Delete come and go
            // without the property changing.
            var moreMenuOptions = new List<LibraryItemMenuOutput>
            {
                LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.AddToPlaylistSelected)
            };
            MoreMenuOptions = moreMenuOptions;

            // WhenAnyValue emits the current value at once, so the Delete option is in the right
            // state from construction. Example: the state goes from remote to Local and Delete is
            // added; it goes back to a non-local state and Delete is removed.
            this
                .WhenAnyValue(x => x.CurrentVisualState)
                .Do(state =>
                {
                    LibraryItemMenuOutput existingDeleteOption = moreMenuOptions
                        .FirstOrDefault(option => option.OutputType == LibraryItemMenuOutput.Type.DeleteSelected);

                    // The existence check means repeated Local or LocalUpdatable emissions never
                    // add a second Delete option.
                    if (existingDeleteOption is null && state is LibraryItemVisualState.Local or LibraryItemVisualState.LocalUpdatable)
                    {
                        moreMenuOptions.Add(LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.DeleteSelected));
                    }

                    // The parentheses make the not apply to both states, so Delete is removed for
                    // every state other than Local and LocalUpdatable.
                    if (existingDeleteOption is not null && state is not (LibraryItemVisualState.Local or LibraryItemVisualState.LocalUpdatable))
                    {
                        moreMenuOptions.Remove(existingDeleteOption);
                    }
                })
                .Subscribe();

            // The first Select maps the chosen option to a started task and the second maps it to
            // Unit without waiting for that task. The command therefore completes once a choice is
            // returned, while the uninstall or the add-to-playlist run on.
            ShowMoreMenu = ReactiveCommand.CreateFromObservable(
                () => PromptMenuSelection
                    .Handle(MoreMenuOptions)
                    .Select(output =>
                    {
                        // The two checks are independent, so at most the matching action runs. An
                        // output type that is neither Delete nor AddToPlaylist does nothing.
                        async Task Invoke()
                        {
                            if (output.OutputType == LibraryItemMenuOutput.Type.DeleteSelected)
                            {
                                await libraryInstallationService.UninstallAsync(LibraryMediaItem);
                            }

                            if (output.OutputType == LibraryItemMenuOutput.Type.AddToPlaylistSelected)
                            {
                                await AddToPlaylist.Execute(Unit.Default).ToTask();
                            }
                        }

                        return Invoke();
                    })
                    .Select(_ => Unit.Default));

            // The handlers receive a pair of delegates, one taking a string and opening a stream
            // and one taking a string and returning a bool, and they must produce a
            // BrokeredFileStatePayload for the import step.
            ImportFile = new Interaction<(Func<string, Task<Stream>>, Func<string, bool>), BrokeredFileStatePayload>();

            // The filter accepts an update only when it is non-null, its request is for a media
            // item, and its item key parses as a MediaKey equal to this tile's key. An update for
            // another item type, or with an unparsable key, yields false and is ignored.
            this.SubscribeToInstallationStatusUpdates(
                libraryInstallationService,
                update => update?.Request is
                {
                    ItemType: InstallationItem.MediaItem
                } &&
                MediaKey.TryParse(update.Request.ItemKey, out var parsedKey)
                    ? parsedKey.Equals(MediaKey)
                    : false);
        }

        public override string Title { get; }

        public MediaKey MediaKey { get; }

        /// <summary>
        /// A grid tile reports no duration; durations used for playlist items come from the media
        /// card or the catalog item instead.
        /// </summary>
        public TimeSpan? Duration => null;

        public MediaSource Source => MediaSource.Disk;

        public override IEnumerable<LibraryItemMenuOutput> MoreMenuOptions { get; }

        public override ReactiveCommand<Unit, Unit> ShowMoreMenu { get; }

        public override ReactiveCommand<Unit, Unit> Select { get; }

        public Interaction<(Func<string, Task<Stream>>, Func<string, bool>), BrokeredFileStatePayload> ImportFile
        {
            get;
        }

        public ReactiveCommand<Unit, Unit> Play { get; }
        IObservable<IPlayerViewModel> INavigateTo<IPlayerViewModel>.NavigateTo
            => _navigateToVideoPlayerSubject.AsObservable();

        IObservable<IPlaylistSelectorViewModel> INavigateTo<IPlaylistSelectorViewModel>.NavigateTo
            => _navigateToPlaylistSelectorSubject.AsObservable();

        /// <summary>
        /// A null LibraryItem casts to null rather than throwing, which is why callers can use ?.
        /// on this property for uncataloged items.
        /// </summary>
        private ILibraryMediaItem LibraryMediaItem => (ILibraryMediaItem)LibraryItem!;

        private ReactiveCommand<Unit, Unit> AddToPlaylist { get; }

        /// <summary>
        /// libraryMediaItem may be null, and CreateUncatalogedRemoteBibleChapterAsync passes null.
        /// The tile title is the chapter number as text, so chapter 3 becomes "3".
        /// </summary>
        public static async Task<ILibraryMediaItemViewModel> CreateBibleChapterAsync(
            ILibraryMediaItem libraryMediaItem,
            IBible bible,
            ChapterLocation chapterLocation,
            IMediaMarkerViewModelGenerator markerGenerator,
            IMediaSideloader mediaSideloader,
            IPubMediaClient pubMediaClient,
            ICatalogService catalogService,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            ISettings settings,
            IConnectivity connectivity,
            ICoachingTipCoordinator coachingTipCoordinator,
            IPopularityContest popularityContest,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            Requires.NotNull(markerGenerator, nameof(markerGenerator));
            Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Requires.NotNull(settings, nameof(settings));
            Requires.NotNull(connectivity, nameof(connectivity));
            Requires.NotNull(coachingTipCoordinator, nameof(coachingTipCoordinator));
            Requires.NotNull(popularityContest, nameof(popularityContest));
            Requires.NotNull(catalogService, nameof(catalogService));
            Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

            // Looks up the video multimedia for the chapter. The null-forgiving operator means the
            // code expects a match; a missing one would only fail later, where multimedia is used.
            Jwpub.Entity.Multimedia multimedia = bible.FindMultimediaForBibleChapter(chapterLocation, Jwpub.Entity.MajorMediaType.Video)!;
            MediaKey mediaKey;
            // An installed item keeps its own key. Otherwise the key is built from the multimedia
            // entity, and the book number is set on the builder before conversion, so the key can
            // tell apart chapters with the same number in different books.
            if (libraryMediaItem?.MediaKey is { } existingMediaKey)
            {
                mediaKey = existingMediaKey;
            }
            else
            {
                MediaKey.Builder mediaKeyBuilder = MediaKeys.GetMediaKeyBuilder(multimedia);
                mediaKeyBuilder.BookNumber = (int)chapterLocation.BookNumber;
                mediaKey = (MediaKey)mediaKeyBuilder;
            }

            var viewModel = new LibraryMediaTocGridItemViewModel(
                libraryMediaItem,
                multimedia,
                chapterLocation.ChapterNumber.ToString(),
                mediaKey,
                await libraryMediaItem.GetInitialStateAsync(libraryInstallationService),
                mediaSideloader,
                pubMediaClient,
                libraryInstallationService,
                mepsUnit,
                eventAggregator,
                connectivity,
                coachingTipCoordinator,
                popularityContest);

            // Each Play emission starts its async lambda at once. The per-task Catch turns a
            // failure into an empty sequence, so one error is logged without ending the whole
            // subscription and later taps still work. Concat delivers players in the order the
            // taps happened, and null results are dropped.
            viewModel
                .Play
                .Select<Unit, Task<IPlayerViewModel>>(
                    async _ =>
                    {
                        // This is read at tap time, not captured at creation, so a library item
                        // the view model holds by then is used. When it has a media card, the
                        // installed chapter plays directly with no coaching tip or catalog
                        // refresh.
                        if (viewModel.LibraryMediaItem?.MediaCard is { } mediaCard)
                        {
                            return await PlayerViewModel.FromInstalledBibleChapterAsync(
                                bible,
                                mediaCard,
                                chapterLocation,
                                markerGenerator,
                                mepsUnit,
                                eventAggregator,
                                settings,
                                playlistSelectorGenerator,
                                playlistItemAdder);
                        }

                        // The streaming path begins by possibly showing the stream-or-download
                        // tip, tagged as coming from the TOC grid.
                        await ShowStreamOrDownloadCoachingTipEx.MaybeShowStreamOrDownloadCoachingTipAsync(
                            null,
                            coachingTipCoordinator,
                            settings,
                            StreamingFrom.TocGrid);

                        await catalogService.GetCatalogAsync(); // Ensure we've tried to update the catalog

                        // The view model passes itself and its state machine so the streaming
                        // helper can use them. The last delegate lets that flow import the file
                        // from the multimedia entity, with no library item.
                        return await viewModel.CreateStreamingPlayerViewModelAsync(
                            viewModel.StateMachine,
                            () => PlayerViewModel.FromInstalledBibleAsync(
                                bible,
                                chapterLocation,
                                markerGenerator,
                                mepsUnit,
                                pubMediaClient,
                                viewModel,
                                connectivity,
                                eventAggregator,
                                settings,
                                playlistSelectorGenerator,
                                playlistItemAdder),
                            eventAggregator,
                            () => viewModel.ImportFileAsync(mepsUnit, viewModel.StateMachine, mediaSideloader, null, multimedia));
                    })
                .Select(task => task.ToObservable().Catch<IPlayerViewModel, Exception>(ex =>
                {
                    viewModel.Log().Error(ex, "Error encountered on Play");
                    return Observable.Empty<IPlayerViewModel>();
                }))
                .Concat()
                .Where(player => player is not null)
                .Select(player => viewModel.NavigateToPlayer(player))
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            // Like Play, each emission starts its task immediately and Subscribe ignores the
            // resulting task. The selector is sent only when one is produced.
            viewModel
                .AddToPlaylist
                .Select(
                    async _ =>
                    {
                        await catalogService.GetCatalogAsync(); // Ensure we've tried to update the catalog

                        IPlaylistSelectorViewModel? selector;
                        // With an installed media card, the chapter is added from local media with
                        // an empty verse-marker list. Otherwise the catalog is fetched again and
                        // passed to the streaming selector, which throws when the chapter is not
                        // in the catalog.
                        if (viewModel.LibraryMediaItem?.MediaCard is { } mediaCard)
                        {
                            selector = await playlistSelectorGenerator.CreateAsync(
                                async (playlist, __) =>
                                {
                                    await playlistItemAdder.AddInstalledBiblePlaylistItemsAsync(
                                        playlist,
                                        mediaCard,
                                        bible.BibleInfoForCitations,
                                        chapterLocation,
                                        Enumerable.Empty<JwpubVerseMarkerViewModel>(),
                                        null);
                                });
                        }
                        else
                        {
                            selector = await CreateStreamingBiblePlaylistSelectorAsync(
                                bible,
                                chapterLocation,
                                await catalogService.GetCatalogAsync(),
                                mepsUnit,
                                playlistSelectorGenerator,
                                playlistItemAdder);
                        }

                        if (selector is not null)
                        {
                            viewModel._navigateToPlaylistSelectorSubject.OnNext(selector);
                        }
                    })
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            return viewModel;
        }

        /// <summary>
        /// Uncataloged remote chapters have no library item, so this forwards null. Every instance
        /// it makes therefore uses the multimedia-based Select path and the streaming branches of
        /// Play and AddToPlaylist.
        /// </summary>
        public static Task<ILibraryMediaItemViewModel> CreateUncatalogedRemoteBibleChapterAsync(
            IBible bible,
            ChapterLocation chapterLocation,
            IMediaMarkerViewModelGenerator markerGenerator,
            IMediaSideloader mediaSideloader,
            IPubMediaClient pubMediaClient,
            ICatalogService catalogService,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            ISettings settings,
            IConnectivity connectivity,
            ICoachingTipCoordinator coachingTipCoordinator,
            IPopularityContest popularityContest,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            return CreateBibleChapterAsync(
                null,
                bible,
                chapterLocation,
                markerGenerator,
                mediaSideloader,
                pubMediaClient,
                catalogService,
                libraryInstallationService,
                mepsUnit,
                eventAggregator,
                settings,
                connectivity,
                coachingTipCoordinator,
                popularityContest,
                playlistSelectorGenerator,
                playlistItemAdder);
        }

        /// <summary>
        /// Unlike the Bible factory, every service here is optional. Each null argument is resolved
        /// from the global ServiceLocator before use, so callers can pass only the content
        /// arguments.
        /// </summary>
        public static async Task<ILibraryMediaItemViewModel> CreateSongBookDocumentAsync(
            ILibraryMediaItem libraryMediaItem,
            Jwpub.Entity.Multimedia multimedia,
            Jwpub.Entity.Document document,
            IPublication publication,
            string title,
            IMediaMarkerViewModelGenerator? markerGenerator = null,
            IMediaSideloader? mediaSideloader = null,
            IPubMediaClient? pubMediaClient = null,
            ICatalogService? catalogService = null,
            ILibraryInstallationService? libraryInstallationService = null,
            IMepsUnit? mepsUnit = null,
            IEventAggregator? eventAggregator = null,
            ISettings? settings = null,
            IConnectivity? connectivity = null,
            ICoachingTipCoordinator? coachingTipCoordinator = null,
            IPopularityContest? popularityContest = null,
            IPlaylistSelectorViewModelGenerator? playlistSelectorGenerator = null,
            IPlaylistItemAdder? playlistItemAdder = null)
        {
            // The resolved values go back into the parameters, so the lambdas below capture the
            // located services; the ! operators only assert this to the compiler.
            mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();
            markerGenerator = markerGenerator ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
            pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            coachingTipCoordinator = coachingTipCoordinator ?? ServiceLocator.Current.GetInstance<ICoachingTipCoordinator>();
            popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
            catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
            playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();

            // When there is no library item, the key comes from the multimedia entity unchanged,
            // with no extra book number as in the Bible case.
            var viewModel = new LibraryMediaTocGridItemViewModel(
                libraryMediaItem,
                multimedia,
                title,
                libraryMediaItem?.MediaKey ?? (MediaKey)MediaKeys.GetMediaKeyBuilder(multimedia),
                await libraryMediaItem.GetInitialStateAsync(libraryInstallationService),
                mediaSideloader!,
                pubMediaClient!,
                libraryInstallationService,
                mepsUnit,
                eventAggregator,
                connectivity,
                coachingTipCoordinator,
                popularityContest);

            // The retry and ordering behaviour is the same as the Bible Play pipeline: failures
            // are logged per task, results arrive in tap order, and null players are skipped.
            viewModel
                .Play
                .Select<Unit, Task<IPlayerViewModel>>(
                    async _ =>
                    {
                        // This captures the factory's libraryMediaItem argument rather than
                        // reading the view model's current item. An instance created without an
                        // item therefore always streams, even after an install.
                        if (libraryMediaItem?.MediaCard is { } mediaCard)
                        {
                            return await PlayerViewModel.FromInstalledPublicationDocumentAsync(
                                publication,
                                mediaCard,
                                multimedia,
                                document,
                                markerGenerator!,
                                eventAggregator,
                                settings,
                                playlistSelectorGenerator!,
                                playlistItemAdder!);
                        }

                        await ShowStreamOrDownloadCoachingTipEx.MaybeShowStreamOrDownloadCoachingTipAsync(
                            null,
                            coachingTipCoordinator,
                            settings,
                            StreamingFrom.TocGrid);

                        // This is the streaming overload of the same player factory: it gets the
                        // PubMedia client, connectivity and this view model instead of a media
                        // card. Unlike the Bible path, it does not refresh the catalog first.
                        return await PlayerViewModel.FromInstalledPublicationDocumentAsync(
                            publication,
                            multimedia,
                            document,
                            markerGenerator!,
                            mepsUnit,
                            pubMediaClient!,
                            viewModel,
                            connectivity,
                            eventAggregator,
                            settings,
                            playlistSelectorGenerator!,
                            playlistItemAdder!);
                    })
                .Select(task => task.ToObservable().Catch<IPlayerViewModel, Exception>(ex =>
                {
                    viewModel.Log().Error(ex, "Error encountered on Play");
                    return Observable.Empty<IPlayerViewModel>();
                }))
                .Concat()
                .Where(player => player is not null)
                .Select(player => viewModel.NavigateToPlayer(player))
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            viewModel
                .AddToPlaylist
                .Select(
                    async _ =>
                    {
                        IPlaylistSelectorViewModel? selector;
                        // The installed path takes its duration from the media card; the streaming
                        // path needs the catalog to find the song and its duration.
                        if (libraryMediaItem?.MediaCard is { } mediaCard)
                        {
                            selector = await CreateInstalledSongPlaylistSelectorAsync(
                                publication,
                                multimedia,
                                mediaCard,
                                playlistSelectorGenerator!,
                                playlistItemAdder!);
                        }
                        else
                        {
                            ICatalog catalog = await catalogService.GetCatalogAsync();
                            selector = await CreateStreamingSongPlaylistSelectorAsync(
                                publication,
                                multimedia,
                                catalog,
                                playlistSelectorGenerator!,
                                playlistItemAdder!);
                        }

                        if (selector is not null)
                        {
                            viewModel._navigateToPlaylistSelectorSubject.OnNext(selector);
                        }
                    })
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            return viewModel;
        }

        /// <summary>
        /// Forwards null as the library item and leaves the playlist selector generator and item
        /// adder unset, so CreateSongBookDocumentAsync resolves both from the service locator.
        /// </summary>
        public static Task<ILibraryMediaItemViewModel> CreateUncatalogedRemoteSongBookDocumentAsync(
            Jwpub.Entity.Multimedia multimedia,
            Jwpub.Entity.Document document,
            IPublication publication,
            string title,
            IMediaMarkerViewModelGenerator? markerGenerator = null,
            IPlaylistPreferences? playlistPreferences = null,
            IMediaSideloader? mediaSideloader = null,
            IPubMediaClient? pubMediaClient = null,
            ICatalogService? catalogService = null,
            ILibraryInstallationService? libraryInstallationService = null,
            IImageLocatorService? imageLocatorService = null,
            IMepsUnit? mepsUnit = null,
            IEventAggregator? eventAggregator = null,
            ISettings? settings = null,
            IConnectivity? connectivity = null,
            ICoachingTipCoordinator? coachingTipCoordinator = null,
            IPopularityContest? popularityContest = null)
        {
            return CreateSongBookDocumentAsync(
                null,
                multimedia,
                document,
                publication,
                title,
                markerGenerator,
                mediaSideloader,
                pubMediaClient,
                catalogService,
                libraryInstallationService,
                mepsUnit,
                eventAggregator,
                settings,
                connectivity,
                coachingTipCoordinator,
                popularityContest);
        }

        /// <summary>
        /// Builds a selector whose callback adds the song as a document playlist item. The location
        /// holds the publication's language, the document id and, when present, the track. The
        /// duration comes from the installed media card.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel?> CreateInstalledSongPlaylistSelectorAsync(
            IPublication publication,
            Jwpub.Entity.Multimedia multimedia,
            IMediaCard mediaCard,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // A document location cannot be built without a document id, so this fails before any
            // selector is created.
            if (!multimedia.MepsDocumentId.HasValue)
            {
                throw new ArgumentException("Multimedia must represent a document.");
            }

            Jwpub.Entity.MepsDocumentId documentId = multimedia.MepsDocumentId.Value;
            return await playlistSelectorGenerator.CreateAsync(
                async (playlist, _) =>
                {
                    await playlistItemAdder.AddDocumentPlaylistItemAsync(
                        playlist,
                        publication.PublicationKey.ToPublicationLocation(),
                        new Userdata.Locations.DocumentLocation(
                            (uint)publication.PublicationKey.MepsLanguage,
                            (uint)documentId.Value,
                            multimedia.Track is { } track
                            ? (uint?)track.Value
                            : null),
                        Enumerable.Empty<Userdata.Playlists.PlaylistItemParagraphMarker>(),
                        multimedia.MultimediaType.ToUserdataType(),
                        publication.GetViewTitle(documentId),
                        mediaCard.Duration);
                });
        }

        /// <summary>
        /// Looks the song up in the catalog and, when found, builds the same kind of document
        /// playlist item as the installed path, using the catalog item's duration.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel?> CreateStreamingSongPlaylistSelectorAsync(
            IPublication publication,
            Jwpub.Entity.Multimedia multimedia,
            ICatalog catalog,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // The lookup key is derived from the multimedia entity with its document id field set
            // to 0, while the real document id is still used for the playlist location below.
            MediaKey.Builder mediaKeyBuilder = MediaKeys.GetMediaKeyBuilder(multimedia);
            mediaKeyBuilder.MepsDocumentId = 0;

            // Both conditions must hold: the first catalog result must be a media item, and the
            // multimedia must carry a document id. When either fails, execution falls through to
            // the exception.
            if (catalog.GetCatalogItems(new List<MediaKey> { (MediaKey)mediaKeyBuilder }, false).FirstOrDefault() is
                ICatalogMediaItem { } catalogMediaItem
                && multimedia.MepsDocumentId.HasValue)
            {
                Jwpub.Entity.MepsDocumentId documentId = multimedia.MepsDocumentId.Value;
                return await playlistSelectorGenerator.CreateAsync(
                    async (playlist, _) =>
                    {
                        await playlistItemAdder.AddDocumentPlaylistItemAsync(
                            playlist,
                            publication.PublicationKey.ToPublicationLocation(),
                            new Userdata.Locations.DocumentLocation(
                                (uint)publication.PublicationKey.MepsLanguage,
                                (uint)documentId.Value,
                                multimedia.Track is { } track
                                ? (uint?)track.Value
                                : null),
                            Enumerable.Empty<Userdata.Playlists.PlaylistItemParagraphMarker>(),
                            multimedia.MultimediaType.ToUserdataType(),
                            publication.GetViewTitle(documentId),
                            catalogMediaItem.Duration);
                    });
            }

            throw new InvalidOperationException($"Unable to find song in catalog for {multimedia.KeySymbol} song {multimedia.Track}");
        }

        /// <summary>
        /// Builds the catalog key for a streamed chapter from the Bible's key symbol, the book, the
        /// chapter as track, video media type and the numeric id of the Bible's language. Example:
        /// book 40, chapter 5 gives BookNumber 40 and Track 5.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel?> CreateStreamingBiblePlaylistSelectorAsync(
            IBible bible,
            ChapterLocation chapterLocation,
            ICatalog catalog,
            IMepsUnit mepsUnit,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            IPublicationKey publicationKey = bible.PublicationKey;
            MepsUnit::Entity.Language release = mepsUnit.GetLanguage(publicationKey.MepsLanguage);

            var mediaKeyBuilder = new MediaKey.Builder
            {
                KeySymbol = publicationKey.KeySymbol,
                BookNumber = (int)chapterLocation.BookNumber,
                Track = (int)chapterLocation.ChapterNumber,
                MediaType = MediaType.Video,
                MepsLanguage = (int)release.Id,
            };

            // Only the first result of the lookup is checked, and it must be a catalog media item;
            // anything else ends in the exception below.
            if (catalog.GetCatalogItems(new List<MediaKey> { (MediaKey)mediaKeyBuilder }, false).FirstOrDefault() is
                ICatalogMediaItem { } catalogItem)
            {
                return await playlistSelectorGenerator.CreateAsync(
                    async (playlist, _) =>
                    {
                        await playlistItemAdder.AddStreamingBiblePlaylistItemAsync(
                            playlist,
                            release.Id,
                            catalogItem,
                            bible.BibleInfoForCitations,
                            chapterLocation);
                    });
            }

            throw new InvalidOperationException($"Unable to find media item in catalog for {release.EnglishName} Bible book: {chapterLocation.BookNumber} chapter: {chapterLocation.ChapterNumber}");
        }

        /// <summary>
        /// The player is pushed before the popularity record is awaited, so navigation does not
        /// wait on it. The Play pipelines do not await this task, so recording finishes on its own.
        /// </summary>
        private async Task NavigateToPlayer(IPlayerViewModel player)
        {
            _navigateToVideoPlayerSubject.OnNext(player);
            await _popularityContest.RecordNavigationAsync(MediaKey);
        }
    }
}
