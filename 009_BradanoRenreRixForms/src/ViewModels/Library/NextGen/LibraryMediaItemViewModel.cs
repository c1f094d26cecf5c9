/*
 * Builds the view model behind one media tile in the library. It tracks the item's install state,
 * shows its image and duration, and turns taps, play and menu choices into navigation requests.
 * CreateAsync fills in any missing services from the service locator and awaits the item's initial
 * state. It then calls the private constructor and attaches the Play and AddToPlaylist commands to
 * code that builds a player or a playlist selector. The constructor sets up Select, a More menu
 * whose option list is edited in place as state and install updates arrive, and a Duration fed by
 * those updates. Players and selectors leave through two subjects that views observe via the
 * INavigateTo interfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using FFImageLoading.Cache;
using FFImageLoading.Transformations;
using Bradano.RenreRix.Core.Helpers;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Validation;
using Bradano.RenreRix.Forms.Extensions.LibraryItems;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Library.Models;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    /// <summary>
    /// Sealed and reachable only through CreateAsync, because the constructor is private. The Play
    /// and AddToPlaylist pipelines are attached after construction, so they exist only on instances
    /// made by that factory.
    /// </summary>
    public sealed class LibraryMediaItemViewModel : LibraryItemViewModelBase, ILibraryMediaItemViewModel, INavigateTo<Player.IPlayerViewModel>, INavigateTo<Bradano.RenreRix.Forms.ViewModels.Playlists.IPlaylistSelectorViewModel>, IShowStreamOrDownloadCoachingTip
    {
        /// <summary>
        /// Used only after a player has been emitted, to record this item's media key in
        /// NavigateToPlayer.
        /// </summary>
        private readonly IPopularityContest _popularityContest;
        /// <summary>
        /// Receives each non-null player built by the Play pipeline. Views see it read-only through
        /// the explicit INavigateTo property below.
        /// </summary>
        private readonly Subject<Player.IPlayerViewModel> _navigateToVideoPlayerSubject;
        private readonly Subject<IPlaylistSelectorViewModel> _navigateToPlaylistSelectorSubject;

        /// <summary>
        /// Assigned only after the image lookup result is moved onto the main thread scheduler. It
        /// stays null when the requested size is TileImage.None.
        /// </summary>
        [Reactive]
        public ImageSource ImageSource { get; private set; }

        /// <summary>
        /// Set before the switch to the main thread. It is All when the lookup's second tuple value
        /// is true and Memory otherwise.
        /// </summary>
        [Reactive]
        public CacheType CacheType { get; private set; }

        /// <summary>
        /// Backed by the durationUpdates pipeline. It starts at the item's own duration and changes
        /// when an uninstall or no-update-required status arrives for this item.
        /// </summary>
        [ObservableAsProperty]
        public TimeSpan? Duration { get; }

        /// <summary>
        /// AsObservable hides the subject, so subscribers can observe players but cannot push
        /// values into the stream.
        /// </summary>
        IObservable<Player.IPlayerViewModel> INavigateTo<Player.IPlayerViewModel>.NavigateTo => _navigateToVideoPlayerSubject.AsObservable();

        IObservable<IPlaylistSelectorViewModel> INavigateTo<IPlaylistSelectorViewModel>.NavigateTo => _navigateToPlaylistSelectorSubject.AsObservable();

        /// <summary>
        /// This cast holds because the constructor stores the ILibraryMediaItem as LibraryItem.
        /// </summary>
        private ILibraryMediaItem LibraryMediaItem => (ILibraryMediaItem)this.LibraryItem;

        /// <summary>
        /// Private, so callers go through CreateAsync, which supplies every service and the awaited
        /// initial state. Only popularityContest is kept in a field; the other services live on
        /// inside the command closures.
        /// </summary>
        private LibraryMediaItemViewModel(
            ILibraryMediaItem libraryMediaItem,
            LibraryItemLogicalState initialState,
            SizeF desiredImageSize,
            IMediaSideloader mediaSideloader,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IImageLocatorService imageLocatorService,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            IConnectivity connectivity,
            ICoachingTipCoordinator coachingTipCoordinator,
            IPopularityContest popularityContest) : base(initialState)
        {
            // Requires.NotNull throws on null, so the item and all nine services must be present
            // before any command is built. The image size and initial state are not checked.
            Validation.Requires.NotNull(libraryMediaItem, nameof(libraryMediaItem));
            Validation.Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Validation.Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Validation.Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Validation.Requires.NotNull(imageLocatorService, nameof(imageLocatorService));
            Validation.Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Validation.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Validation.Requires.NotNull(connectivity, nameof(connectivity));
            Validation.Requires.NotNull(coachingTipCoordinator, nameof(coachingTipCoordinator));
            Validation.Requires.NotNull(popularityContest, nameof(popularityContest));

            _popularityContest = popularityContest;
            this.LibraryItem = libraryMediaItem;
            this.Title = libraryMediaItem.Title;
            this.MediaKey = libraryMediaItem?.MediaKey;

            this.Source = libraryMediaItem.Source;

            // Only emits Unit. The selector work is subscribed in CreateAsync, and the menu's
            // add-to-playlist choice executes this same command.
            this.AddToPlaylist = ReactiveCommand.Create(() => Unit.Default);

            // Runs when the tile itself is tapped. Whether it can execute comes from the state
            // machine.
            this.Select = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    // Tapping a remote item acknowledges the stream-or-download tip trigger before
                    // the selection continues.
                    if (this.StateMachine.State == LibraryItemLogicalState.Remote)
                    {
                        coachingTipCoordinator.Acknowledge(CoachingTipTrigger.AutoStreamOrDownloadFromMediaCategories);
                    }

                    // Awaited first, so any sideload it performs has finished before SelectAsync
                    // reads the state machine.
                    await LibraryItemViewModelEx.AttemptSingleAutoDiscoverySideloadAsync(
                        this,
                        libraryInstallationService,
                        mediaSideloader,
                        this.StateMachine);

                    // The last argument only creates the import delegate. SelectAsync decides
                    // whether to run it.
                    await LibraryItemViewModelEx.SelectAsync(this, this.LibraryMediaItem, this.StateMachine, pubMediaClient, libraryInstallationService, connectivity, eventAggregator, mepsUnit, () => LibraryItemViewModelEx.ImportFileAsync(this, mepsUnit, this.StateMachine, mediaSideloader, this.LibraryMediaItem));
                },
                LibraryItemViewModelEx.GetSelectCanExecute(this.StateMachine));
            // Subscribing to ThrownExceptions lets ReactiveCommand log Select failures here
            // instead of passing them to its default handler.
            this.Select
                .ThrownExceptions
                .Subscribe(ex => this.Log().Error(ex, "Error encountered on Select"));

            // Play Action is purposefully a terser version of LibraryItemViewModelEx.SelectAsync
            // because user intent is different when the user clicks play rather than just clicking anywhere
            // on the tile.
            this.Play = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    // Play only tries the sideload here. Building and showing the player is
                    // attached to Play's output in CreateAsync, and that work runs after this task
                    // completes.
                    await LibraryItemViewModelEx.AttemptSingleAutoDiscoverySideloadAsync(
                        this,
                        libraryInstallationService,
                        mediaSideloader,
                        this.StateMachine);
                },
                LibraryItemViewModelEx.GetPlayCanExecute(this.StateMachine));

            // A plain list that the views never replace. Both subscriptions below mutate this one
            // instance directly.
            var moreMenuOptions = new List<LibraryItemMenuOutput>();
            this.MoreMenuOptions = moreMenuOptions;

            // MoreMenuOptions is this same list, changed in place, so the menu prompt always sees
            // its current contents. Delete is added only when it is absent and the tile is in a
            // Local or LocalUpdatable visual state. Any later change to another visual state that
            // finds Delete present removes it. Add-to-playlist is not removed here.
            this
                .WhenAnyValue(x => x.CurrentVisualState)
                .Do(state =>
                {
                    // The Delete entry acts as the marker for whether the local options have
                    // already been added.
                    var deleteOption = moreMenuOptions.FirstOrDefault(option => option.OutputType == LibraryItemMenuOutput.Type.DeleteSelected);

                    if (deleteOption == null &&
                        (state == LibraryItemVisualState.Local || state == LibraryItemVisualState.LocalUpdatable))
                    {
                        // Add-to-playlist is added before Delete, so it comes earlier in the list,
                        // and only for a non-Domestic media card. A null card adds Delete alone.
                        var mediaCard = libraryMediaItem.MediaCard;
                        if (mediaCard != null && mediaCard.Source != MediaSource.Domestic)
                        {
                            moreMenuOptions.Add(LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.AddToPlaylistSelected));
                        }
                        moreMenuOptions.Add(LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.DeleteSelected));
                    }
                    else if (deleteOption != null &&
                        state != LibraryItemVisualState.Local && state != LibraryItemVisualState.LocalUpdatable)
                    {
                        moreMenuOptions.Remove(deleteOption);
                    }
                })
                .Subscribe();

            // Shows the current list through the PromptMenuSelection interaction. Select yields
            // one task per chosen output, and Concat awaits those tasks in order, so the command
            // completes only after the uninstall or playlist step has finished.
            this.ShowMoreMenu = ReactiveCommand.CreateFromObservable(() =>
                this.PromptMenuSelection.Handle(this.MoreMenuOptions)
                    .Select(async output =>
                    {
                        // Any other output type falls through, and the command still yields Unit.
                        if (output.OutputType == LibraryItemMenuOutput.Type.DeleteSelected)
                        {
                            await libraryInstallationService.UninstallAsync(this.LibraryMediaItem);
                        }
                        else if (output.OutputType == LibraryItemMenuOutput.Type.AddToPlaylistSelected)
                        {
                            // Executing AddToPlaylist triggers the selector pipeline attached in
                            // CreateAsync.
                            await this.AddToPlaylist.Execute();
                        }

                        return Unit.Default;
                    })
                .Concat());

            // The request tuple carries a delegate that opens a stream for a string and a
            // predicate on a string. The handler answers with a BrokeredFileStatePayload.
            this.ImportFile = new Interaction<(Func<string, Task<System.IO.Stream>> importFileAsyncDelegate, Func<string, bool> canSelectFileDelegate), Bradano.Meps.XPlat.Core.FileBrokerage.BrokeredFileStatePayload>();

            // Both subjects exist before CreateAsync attaches any pipeline that emits into them.
            _navigateToVideoPlayerSubject = new Subject<Player.IPlayerViewModel>();
            _navigateToPlaylistSelectorSubject = new Subject<IPlaylistSelectorViewModel>();

            // Keeps only media updates whose key parses and equals this item's key; a null update
            // or request yields false. For example, a Media update whose ItemKey parses to a
            // different MediaKey is ignored.
            Func<InstallationStatusUpdate, bool> isMyInstallationUpdate = update =>
                update?.Request?.ItemType == InstallationItem.Media &&
                MediaKey.TryParse(update.Request.ItemKey, out var updateKey) &&
                updateKey.Equals(this.MediaKey);

            // Gives SubscribeToInstallationStatusUpdates the same filter, so only this item's
            // updates reach it.
            this.SubscribeToInstallationStatusUpdates(libraryInstallationService, isMyInstallationUpdate);

            // NoUpdateRequired is grouped with UninstallSucceeded. Each subscription below
            // attaches separately to InstallationStatusUpdates through this query.
            var updatesResultingInUninstall = libraryInstallationService.InstallationStatusUpdates
                .Where(isMyInstallationUpdate)
                .Where(update => update.Status == InstallationStatus.UninstallSucceeded || update.Status == InstallationStatus.NoUpdateRequired);

            // After such an update, a non-Domestic card gets add-to-playlist back if it is
            // missing. This is the only place the option is added outside a Local visual state.
            updatesResultingInUninstall
                .Select(update => update.MediaCard)
                .Where(mediaCard => mediaCard != null)
                .Do(mediaCard =>
                {
                    if (mediaCard.Source != MediaSource.Domestic &&
                        moreMenuOptions.Any(option => option.OutputType == LibraryItemMenuOutput.Type.AddToPlaylistSelected) == false)
                    {
                        moreMenuOptions.Add(LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.AddToPlaylistSelected));
                    }
                })
                .Subscribe()
                .DisposeWith(this.Disposables);

            // With a null card, catalogued items fall back to the item's own duration and others
            // get null. For example, uninstalling an uncatalogued item sets Duration to null,
            // while a catalogued one keeps its listed length.
            var durationUpdates = updatesResultingInUninstall
                .Select(update => 
                {
                    var mediaCard = update.MediaCard;

                    if (mediaCard == null)
                    {
                        // MediaCard would be should be null in an uninstallation
                        return libraryMediaItem?.IsCataloged == true ? libraryMediaItem.Duration : (TimeSpan?)null;
                    }

                    return mediaCard.Duration;
                });
                
            // StartWith gives Duration a value before any update arrives, and ToPropertyEx backs
            // the ObservableAsProperty.
            durationUpdates
                .StartWith(libraryMediaItem?.Duration)
                .ToPropertyEx(this, vm => vm.Duration)
                .DisposeWith(this.Disposables);

            // Image loading is skipped for TileImage.None, which leaves both ImageSource and
            // PlaceholderImagePath unset.
            if (desiredImageSize != TileImage.None)
            {
                // Wider-than-tall sizes get the hero placeholder and all others get the thumbnail.
                // For instance, 320x180 picks hero, while a square 100x100 picks thumbnail.
                var placeholderUri = desiredImageSize.Width > desiredImageSize.Height ? "pub_type_video_hero.png" : "pub_type_video_thmb.png";

                this.PlaceholderImagePath = ResourcePathExtension.ToPlatformPath(placeholderUri);

                // The lookup receives the placeholder path. Its result tuple holds the image
                // source and the flag that picks the cache type.
                libraryMediaItem.LocateRemoteImageSourceAsync(desiredImageSize, this.PlaceholderImagePath, imageLocatorService)
                    .ToObservable()
                    .Do(source => this.CacheType = source.Item2 ? CacheType.All : CacheType.Memory)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(source => this.ImageSource = source.Item1);
            }

            // LanguageName from mated publication (only applies to video side of Media Package)
            this.LanguageName = libraryMediaItem.GetLocalizedLanguageName(mepsUnit);
            this.FileSizeLabel = FileSize.GetLabel(libraryMediaItem.FileSize);
        }

        /// <summary>
        /// Any service left null is resolved from ServiceLocator.Current, so callers can pass only
        /// the services they want to replace.
        /// </summary>
        public static async Task<LibraryMediaItemViewModel> CreateAsync(
            ILibraryMediaItem libraryMediaItem,
            SizeF desiredImageSize,
            IMediaMarkerViewModelGenerator markerGenerator = null,
            IMediaSideloader mediaSideloader = null,
            IPubMediaClient pubMediaClient = null,
            IPublicationCollection publicationCollection = null,
            ICatalogService catalogService = null,
            ILibraryInstallationService libraryInstallationService = null,
            IImageLocatorService imageLocatorService = null,
            IMepsUnit mepsUnit = null,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator = null,
            IEventAggregator eventAggregator = null,
            ISettings settings = null,
            IConnectivity connectivity = null,
            ICoachingTipCoordinator coachingTipCoordinator = null,
            IPopularityContest popularityContest = null,
            IPlaylistItemAdder playlistItemAdder = null)
        {
            markerGenerator = markerGenerator ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
            mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();
            pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            imageLocatorService = imageLocatorService ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
            mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            coachingTipCoordinator = coachingTipCoordinator ?? ServiceLocator.Current.GetInstance<ICoachingTipCoordinator>();
            popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
            catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
            playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();

            // Awaited before construction because the base constructor takes the starting state.
            var initialState = await libraryMediaItem.GetInitialStateAsync(libraryInstallationService);
            var viewModel = new LibraryMediaItemViewModel(
                libraryMediaItem,
                initialState,
                desiredImageSize,
                mediaSideloader,
                pubMediaClient,
                libraryInstallationService,
                imageLocatorService,
                mepsUnit,
                eventAggregator,
                connectivity,
                coachingTipCoordinator,
                popularityContest);

            // Each completion of Play runs this async selector. SelectMany allows several runs to
            // overlap, and a null player is dropped before navigation.
            viewModel.Play
                .SelectMany(async _ =>
                {
                    var mediaCard = libraryMediaItem.MediaCard;
                    // With a media card present, the player is built from installed data. Without
                    // one, the streaming path further down is used.
                    if (mediaCard != null)
                    {
                        var mediaKey = mediaCard.MediaKey;
                        // Domestic media plays through its publication, whose key is rebuilt from
                        // the media key's language, symbol and issue.
                        if (mediaCard.Source == MediaSource.Domestic)
                        {
                            var publicationKey = new PublicationKey(mediaKey.MepsLanguage, mediaKey.KeySymbol, mediaKey.IssueTagNumber);
                            var publication = await publicationCollection.OpenPublicationAsync(publicationKey);

                            // If the publication does not open, the catalog entry is tried
                            // instead. A missing catalog or a non-media catalog item falls through
                            // to null, which the Where filter drops.
                            if (publication != null)
                            {
                                var document = publication.GetDocument(mediaKey);
                                return await Bradano.RenreRix.Forms.ViewModels.Player.PlayerViewModel.FromInstalledPublicationDocumentAsync(
                                    publication,
                                    mediaCard,
                                    publication.FindMultimediaForDocument(document, MajorMediaType.Video),
                                    document,
                                    markerGenerator,
                                    eventAggregator,
                                    settings,
                                    playlistSelectorGenerator,
                                    playlistItemAdder);
                            }
                            else
                            {
                                var catalog = await catalogService.GetCatalogAsync();

                                if (catalog != null)
                                {
                                    var catalogItem = catalog.GetCatalogItems(new List<MediaKey> { mediaKey }).FirstOrDefault() as ICatalogMediaItem;

                                    if (catalogItem != null)
                                    {
                                        return await Bradano.RenreRix.Forms.ViewModels.Player.PlayerViewModel.FromInstalledVideoWithoutPublicationAsync(
                                            mediaCard,
                                            catalogItem,
                                            mepsUnit,
                                            pubMediaClient,
                                            viewModel,
                                            connectivity,
                                            eventAggregator,
                                            settings,
                                            playlistSelectorGenerator,
                                            playlistItemAdder);
                                    }
                                }
                            }
                            
                            return null;
                        }

                        // Non-Domestic installed media needs no publication or catalog lookup.
                        return await Bradano.RenreRix.Forms.ViewModels.Player.PlayerViewModel.FromInstalledMediatorMediaAsync(
                            mediaCard,
                            eventAggregator,
                            settings,
                            playlistSelectorGenerator,
                            playlistItemAdder);
                    }

                    // There is no media card, so nothing is installed and playback must stream. An
                    // item that isn't a catalog media item is logged and gives a null player.
                    try
                    {
                        // A null catalog makes the whole expression null, so it reaches the same
                        // exception as an uncatalogued key.
                        var remoteCatalogItem = (await catalogService.GetCatalogAsync())?.GetCatalogItems(new List<MediaKey> { libraryMediaItem.MediaKey }).FirstOrDefault();
                        // The exception thrown here is caught below. The path therefore logs and
                        // yields null instead of building a player.
                        if (!(remoteCatalogItem is ICatalogMediaItem catalogMediaItem))
                        {
                            throw new InvalidOperationException($"Attempting to show a Mediator video that is not cataloged: {libraryMediaItem.MediaKey}");
                        }

                        // The coaching tip is considered before the streaming player is created.
                        await ShowStreamOrDownloadCoachingTipEx.MaybeShowStreamOrDownloadCoachingTipAsync(null, coachingTipCoordinator, settings, StreamingFrom.TocGrid);

                        // The factory delegate defers building the remote player to
                        // CreateStreamingPlayerViewModelAsync, which also receives the import
                        // delegate.
                        return await LibraryItemViewModelEx.CreateStreamingPlayerViewModelAsync(
                            viewModel,
                            viewModel.StateMachine,
                            () => Bradano.RenreRix.Forms.ViewModels.Player.PlayerViewModel.FromRemoteMediatorMediaAsync(
                                catalogMediaItem,
                                mepsUnit,
                                pubMediaClient,
                                viewModel,
                                connectivity,
                                eventAggregator,
                                settings,
                                playlistSelectorGenerator,
                                playlistItemAdder),
                            eventAggregator,
                            () => LibraryItemViewModelEx.ImportFileAsync(viewModel, mepsUnit, viewModel.StateMachine, mediaSideloader, viewModel.LibraryMediaItem));
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Logged under the Play name, in the same way Select logs its own errors.
                        viewModel.Log().Error(ex, "Error encountered on Play");
                        return null;
                    }
                })
                .Where(player => player != null)
                .Select(viewModel.NavigateToPlayer)
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            // Each run of AddToPlaylist builds a selector whose callback adds this item to the
            // chosen playlist, then publishes that selector.
            viewModel.AddToPlaylist.Select(async _ =>
            {
                IPlaylistSelectorViewModel playlistSelectorViewModel;
                var mediaCard = libraryMediaItem.MediaCard;
                if (mediaCard != null)
                {
                    // Installed case: the callback adds the local media card to the playlist.
                    playlistSelectorViewModel = await playlistSelectorGenerator.CreateAsync(async (playlist, _2) =>
                    {
                        await playlistItemAdder.AddLocalMediatorPlaylistItemAsync(playlist, mediaCard);
                    });
                }
                else
                {
                    // Not installed: a streaming entry is built from the catalog item for this
                    // key. The helper throws when the key is not a catalogued media item.
                    var catalog = await catalogService.GetCatalogAsync();
                    playlistSelectorViewModel = await CreateStreamingPlaylistSelectorAsync(libraryMediaItem.MediaKey, catalog, playlistSelectorGenerator, playlistItemAdder);
                }

                // A null selector from the generator sends no navigation.
                if (playlistSelectorViewModel != null)
                {
                    viewModel._navigateToPlaylistSelectorSubject.OnNext(playlistSelectorViewModel);
                }
            })
            .Subscribe()
            .DisposeWith(viewModel.Disposables);

            return viewModel;
        }

        /// <summary>
        /// Looks up the single key in the catalog and wraps a callback that adds the streaming item
        /// to whichever playlist is chosen. A missing or non-media item throws
        /// InvalidOperationException.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelectorAsync(
            MediaKey mediaKey,
            ICatalog catalog,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            var catalogItem = catalog.GetCatalogItems(new List<MediaKey> { mediaKey }).FirstOrDefault();
            if (catalogItem is ICatalogMediaItem catalogMediaItem)
            {
                return await playlistSelectorGenerator.CreateAsync(async (playlist, _) =>
                {
                    await playlistItemAdder.AddStreamingMediatorPlaylistItemAsync(playlist, catalogMediaItem);
                });
            }
            else
            {
                throw new InvalidOperationException($"Unable to multimedia in catalog for {mediaKey}");
            }
        }

        /// <summary>
        /// OnNext runs synchronously before the recording is awaited, so subscribers receive the
        /// player even if recording later fails.
        /// </summary>
        private async Task NavigateToPlayer(Player.IPlayerViewModel player)
        {
            this._navigateToVideoPlayerSubject.OnNext(player);
            await this._popularityContest.RecordNavigationAsync(this.MediaKey);
        }
    }
}
