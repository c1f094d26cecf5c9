/*
 * Builds the list-row view model for one media item tied to a publication document, and wires up
 * its play, add-to-playlist, select, more-menu and duration behaviour. Callers use the static
 * factories, which fill absent dependencies from the service locator, await the item's initial
 * state, build the instance, and then subscribe Play and AddToPlaylist to pipelines. Those
 * pipelines build a player or playlist selector and push it through subjects exposed as
 * INavigateTo observables. The constructor picks one of two Select paths, keeps a delete menu
 * option in step with the visual state, and derives Duration from installation updates matched to
 * this item's MediaKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Validation;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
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
using Bradano.RenreRix.Services.PubMedia;
using Bradano.RenreRix.Services.Userdata;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    /// <summary>
    /// Instances come only from the static factories, because the constructor is private and the
    /// Play and AddToPlaylist subscriptions are attached after construction.
    /// </summary>
    public sealed class LibraryMediaTocListItemViewModel
        : LibraryItemViewModelBase,
            ILibraryMediaItemViewModel,
            INavigateTo<IPlayerViewModel>,
            INavigateTo<IPlaylistSelectorViewModel>
    {
        /// <summary>
        /// Receives the item's MediaKey each time a player is pushed to navigation.
        /// </summary>
        private readonly IPopularityContest _popularityContest;

        /// <summary>
        /// Backs the explicit INavigateTo&lt;IPlayerViewModel&gt;.NavigateTo; NavigateToPlayer
        /// pushes each built player here.
        /// </summary>
        private readonly Subject<IPlayerViewModel> _navigateToVideoPlayerSubject = new Subject<IPlayerViewModel>();
        /// <summary>
        /// Backs the explicit INavigateTo&lt;IPlaylistSelectorViewModel&gt;.NavigateTo; the
        /// AddToPlaylist pipeline pushes each non-null selector here.
        /// </summary>
        private readonly Subject<IPlaylistSelectorViewModel> _navigateToPlaylistSelectorSubject = new Subject<IPlaylistSelectorViewModel>();

        /// <summary>
        /// A null libraryMediaItem sends the item down the streaming and uncataloged paths: Play
        /// streams, AddToPlaylist looks the item up in the catalog, and Select works from the
        /// Multimedia record.
        /// </summary>
        public static async Task<ILibraryMediaItemViewModel> CreateDocumentAsync(
            Document document,
            Multimedia multimedia,
            ILibraryMediaItem? libraryMediaItem,
            IPublication publication,
            ImageSource imageSource,
            string title,
            string featureTitle,
            IMediaMarkerViewModelGenerator? markerGenerator = null,
            IMediaSideloader? mediaSideloader = null,
            IPubMediaClient? pubMediaClient = null,
            ICatalogService? catalogService = null,
            ILibraryInstallationService? libraryInstallationService = null,
            IImageLocatorService? imageLocatorService = null,
            IMepsUnit? mepsUnit = null,
            IEventAggregator? eventAggregator = null,
            ISettings? settings = null,
            IConnectivity? connectivity = null,
            IPopularityContest? popularityContest = null,
            IPlaylistSelectorViewModelGenerator? playlistSelectorGenerator = null,
            IPlaylistItemAdder? playlistItemAdder = null)
        {
            // Each dependency left null is resolved from ServiceLocator.Current, so tests can
            // inject fakes while the app relies on the container.
            markerGenerator = markerGenerator ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
            mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();
            pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            imageLocatorService = imageLocatorService ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
            mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
            catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
            playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();

            // The initial state is awaited before construction because the base constructor takes
            // it as a plain value.
            var viewModel = new LibraryMediaTocListItemViewModel(
                document,
                multimedia,
                libraryMediaItem!,
                imageSource,
                title,
                featureTitle,
                await libraryMediaItem.GetInitialStateAsync(libraryInstallationService),
                mediaSideloader,
                pubMediaClient,
                libraryInstallationService,
                mepsUnit,
                eventAggregator,
                connectivity,
                popularityContest);

            // Each Play execution becomes a Task; Concat awaits them one after another in order,
            // and null players are dropped before navigation.
            viewModel.Play
                .Select(
                    async _ =>
                    {
                        var mediaCard = viewModel.LibraryMediaItem?.MediaCard;

                        // A media card means the media is installed locally, so the player is
                        // built straight from it without streaming.
                        if (mediaCard != null)
                        {
                            return await PlayerViewModel.FromInstalledPublicationDocumentAsync(
                                publication,
                                mediaCard,
                                multimedia,
                                document,
                                markerGenerator,
                                eventAggregator,
                                settings,
                                playlistSelectorGenerator,
                                playlistItemAdder);
                        }

                        // Without a card, the helper receives the state machine, a factory for a
                        // streaming player, and an import callback that sideloads the Multimedia
                        // file; the library item argument is null here.
                        return await viewModel.CreateStreamingPlayerViewModelAsync(
                            viewModel.StateMachine,
                            () => PlayerViewModel.FromInstalledPublicationDocumentAsync(publication, multimedia, document, markerGenerator, mepsUnit, pubMediaClient, viewModel, connectivity!, eventAggregator, settings, playlistSelectorGenerator, playlistItemAdder),
                            eventAggregator,
                            () => viewModel.ImportFileAsync(mepsUnit!, viewModel.StateMachine, mediaSideloader!, null, multimedia));
                    })
                .Concat()
                .Where(vm => vm != null)
                .Select(player => viewModel.NavigateToPlayer(player))
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            // Each AddToPlaylist execution fetches the catalog first, even on the installed path,
            // which does not use it.
            viewModel.AddToPlaylist
                .Select(
                    async _ =>
                    {
                        var catalog = await catalogService!.GetCatalogAsync();
                        var mediaCard = viewModel.LibraryMediaItem?.MediaCard;

                        IPlaylistSelectorViewModel? playlistSelector;
                        if (mediaCard != null)
                        {
                            // On the installed path, the card's duration is recorded on the
                            // playlist item.
                            playlistSelector = await CreateWholeDocumentPlaylistSelectorAsync(publication, multimedia, mediaCard, playlistSelectorGenerator, playlistItemAdder);
                        }
                        else
                        {
                            // On the streaming path, the duration comes from the catalog entry
                            // instead, and this call throws if no entry is found.
                            playlistSelector = await CreateStreamingPlaylistSelectorAsync(publication, multimedia, catalog, playlistSelectorGenerator, playlistItemAdder);
                        }

                        // Navigation is raised only when a selector was produced.
                        if (playlistSelector != null)
                        {
                            viewModel._navigateToPlaylistSelectorSubject.OnNext(playlistSelector);
                        }
                    })
                .Subscribe()
                .DisposeWith(viewModel.Disposables);

            return viewModel;
        }

        /// <summary>
        /// Forwards with libraryMediaItem set to null, so the item behaves as remote and
        /// uncataloged.
        /// </summary>
        public static Task<ILibraryMediaItemViewModel> CreateUncatalogedRemoteDocumentAsync(
            Document document,
            Multimedia multimedia,
            IPublication publication,
            ImageSource imageSource,
            string title,
            string featureTitle,
            IMediaMarkerViewModelGenerator? markerGenerator = null,
            IMediaSideloader? mediaSideloader = null,
            IPubMediaClient? pubMediaClient = null,
            ICatalogService? catalogService = null,
            ILibraryInstallationService? libraryInstallationService = null,
            IImageLocatorService? imageLocatorService = null,
            IMepsUnit? mepsUnit = null,
            IEventAggregator? eventAggregator = null,
            ISettings? settings = null,
            IConnectivity? connectivity = null,
            IPopularityContest? popularityContest = null,
            IPlaylistSelectorViewModelGenerator? playlistSelectorGenerator = null,
            IPlaylistItemAdder? playlistItemAdder = null)
        {
            return CreateDocumentAsync(document, multimedia, null, publication, imageSource, title, featureTitle, markerGenerator, mediaSideloader, pubMediaClient, catalogService, libraryInstallationService, imageLocatorService, mepsUnit, eventAggregator, settings, connectivity, popularityContest, playlistSelectorGenerator, playlistItemAdder);
        }

        /// <summary>
        /// Builds a selector whose callback adds the whole document, with no paragraph markers, to
        /// whichever playlist the user picks.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel> CreateWholeDocumentPlaylistSelectorAsync(
            IPublication publication,
            Multimedia multimedia,
            IMediaCard mediaCard,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // Proceeds only when MepsDocumentId holds a value; a null id falls through to the
            // ArgumentException.
            if (multimedia.MepsDocumentId is MepsDocumentId documentId)
            {
                // The document location is built from the publication's language, the document id
                // and the optional track, each cast to uint; for example, language 0, document
                // 1102 and no track give (0, 1102, null).
                return await playlistSelectorGenerator.CreateAsync(
                    async (playlist, _) => await playlistItemAdder.AddDocumentPlaylistItemAsync(
                        playlist,
                        publication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            (uint)publication.PublicationKey.MepsLanguage,
                            (uint)documentId.Value,
                            (uint?)multimedia.Track?.Value),
                        Enumerable.Empty<PlaylistItemParagraphMarker>(),
                        multimedia.MultimediaType.ToUserdataType(),
                        publication.GetViewTitle(documentId),
                        mediaCard.Duration)
                    );
            }

            // Reached only when the Multimedia record has no document id.
            throw new ArgumentException("Multimedia must represent a document.");
        }

        /// <summary>
        /// Gets the playlist duration from the catalog entry for the document rather than from a
        /// local media card.
        /// </summary>
        private static async Task<IPlaylistSelectorViewModel?> CreateStreamingPlaylistSelectorAsync(
            IPublication publication,
            Multimedia multimedia,
            ICatalog catalog,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            if (multimedia.MepsDocumentId is MepsDocumentId documentId)
            {
                // First throws if no video entry for the document matches the Multimedia's
                // language; the as cast gives null when the match is not an ICatalogMediaItem,
                // which then falls through to the throw below.
                var catalogItem = catalog.GetCatalogItemsContainingDocument((int)documentId, MediaType.Video)
                                        .First(item => item.PublicationKey.MepsLanguage == (int?)multimedia.MepsLanguageIndex)
                                    as ICatalogMediaItem;

                if (catalogItem != null)
                {
                    return await playlistSelectorGenerator.CreateAsync(
                        async (playlist, _) => await playlistItemAdder.AddDocumentPlaylistItemAsync(
                            playlist,
                            publication.PublicationKey.ToPublicationLocation(),
                            new DocumentLocation(
                                (uint)publication.PublicationKey.MepsLanguage,
                                (uint)documentId.Value,
                                (uint?)multimedia.Track?.Value),
                            Enumerable.Empty<PlaylistItemParagraphMarker>(),
                            multimedia.MultimediaType.ToUserdataType(),
                            publication.GetViewTitle(documentId),
                            catalogItem.Duration)
                        );
                }
            }

            // Covers both a missing document id and a catalog match that is not a media item.
            throw new InvalidOperationException($"Unable to find media item in catalog for MepsDocumentId: {multimedia.MepsDocumentId}");
        }

        /// <summary>
        /// Sets up commands, the more menu, installation-update tracking and the Duration property;
        /// the factories attach Play and AddToPlaylist behaviour afterwards.
        /// </summary>
        private LibraryMediaTocListItemViewModel(
            Document document,
            Multimedia multimedia,
            ILibraryMediaItem? libraryMediaItem,
            ImageSource imageSource,
            string title,
            string featureTitle,
            LibraryItemLogicalState initialState,
            IMediaSideloader mediaSideloader,
            IPubMediaClient pubMediaClient,
            ILibraryInstallationService libraryInstallationService,
            IMepsUnit mepsUnit,
            IEventAggregator eventAggregator,
            IConnectivity connectivity,
            IPopularityContest popularityContest)
            : base(initialState)
        {
            // Each check throws when its argument is null, so the instance never holds a missing
            // service.
            Requires.NotNull(document, nameof(document));
            Requires.NotNull(mediaSideloader, nameof(mediaSideloader));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Requires.NotNull(connectivity, nameof(connectivity));
            Requires.NotNull(popularityContest, nameof(popularityContest));

            _popularityContest = popularityContest;

            Title = title;
            DocumentFeatureTitle = featureTitle;
            LibraryItem = libraryMediaItem;
            ImageSource = imageSource;
            // An installed item's own key takes priority; otherwise the key is built from the
            // Multimedia record, so uncataloged items can still be matched against installation
            // updates.
            MediaKey = libraryMediaItem?.MediaKey ?? MediaKeys.GetMediaKeyBuilder(multimedia);

            // Play can execute only in the states allowed by GetPlayCanExecute for this item's
            // state machine.
            Play = ReactiveCommand.Create(
                () => Unit.Default,
                LibraryItemViewModelEx.GetPlayCanExecute(StateMachine));

            // No work runs inside the command itself; the factory's subscription does the work,
            // and the more menu can trigger it too.
            AddToPlaylist = ReactiveCommand.Create(() => Unit.Default);

            // The parse result is ignored: on failure filenameInfo stays null, so
            // publicationVariation is null.
            FilenameParser.TryParse(multimedia.FilePath, out var filenameInfo);
            var publicationVariation = filenameInfo?.GetPublicationVariation();

            // The Multimedia-based path is used when there is no library item, or when the file
            // name yields a publication variation and the item has no media card; for example, an
            // installed item with a card always takes the LibraryMediaItem path.
            Select = (libraryMediaItem == null) ||
                     (publicationVariation != null && libraryMediaItem.MediaCard == null)
                ? ReactiveCommand.CreateFromTask(
                    () => LibraryItemViewModelEx.SelectAsync(this, multimedia, StateMachine!, pubMediaClient, libraryInstallationService, connectivity!, eventAggregator, mepsUnit, () => this.ImportFileAsync(mepsUnit, StateMachine!, mediaSideloader, null, multimedia), publicationVariation),
                    LibraryItemViewModelEx.GetSelectCanExecute(StateMachine))
                : ReactiveCommand.CreateFromTask(
                    () => LibraryItemViewModelEx.SelectAsync(this, LibraryMediaItem!, StateMachine!, pubMediaClient, libraryInstallationService, connectivity!, eventAggregator, mepsUnit, () => this.ImportFileAsync(mepsUnit, StateMachine!, mediaSideloader, LibraryMediaItem, null)),
                    LibraryItemViewModelEx.GetSelectCanExecute(StateMachine));

            // Errors from Select are logged rather than passed on, so one failed selection does
            // not break the command.
            Select
                .ThrownExceptions
                .Subscribe(ex => LogHost.Log(this).Error(ex, "Error encountered on Select"));

            // The menu always offers add-to-playlist, and the delete option is added or removed
            // below.
            var moreMenuOptions = new List<LibraryItemMenuOutput>
            {
                LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.AddToPlaylistSelected)
            };

            // MoreMenuOptions shares this same list, so later additions and removals show up in
            // the exposed options.
            MoreMenuOptions = moreMenuOptions;
            // Adds the delete option when the state becomes Local or LocalUpdatable and removes it
            // in any other state; the lookup first means the list never holds two delete options.
            this.WhenAnyValue(x => x.CurrentVisualState)
                .Do(state =>
                {
                    var deleteOption = moreMenuOptions.FirstOrDefault(option => option.OutputType == LibraryItemMenuOutput.Type.DeleteSelected);

                    if (deleteOption == null)
                    {
                        if (state == LibraryItemVisualState.Local || state == LibraryItemVisualState.LocalUpdatable)
                        {
                            moreMenuOptions.Add(LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.DeleteSelected));
                        }
                    }
                    else if (state != LibraryItemVisualState.Local && state != LibraryItemVisualState.LocalUpdatable)
                    {
                        moreMenuOptions.Remove(deleteOption);
                    }
                })
                .Subscribe();

            // Shows the current options through PromptMenuSelection and runs the chosen action:
            // delete uninstalls the library item, add-to-playlist executes AddToPlaylist, and any
            // other choice completes at once.
            ShowMoreMenu = ReactiveCommand.CreateFromObservable(
                () => PromptMenuSelection.Handle(MoreMenuOptions)
                    .Select(output => (Task)(
                        output.OutputType switch
                        {
                            LibraryItemMenuOutput.Type.DeleteSelected => (Func<Task>)(async () => await libraryInstallationService!.UninstallAsync(LibraryMediaItem!)),
                            LibraryItemMenuOutput.Type.AddToPlaylistSelected => (Func<Task>)(async () => await AddToPlaylist.Execute()),
                            _ => (Func<Task>)(() => Task.CompletedTask),
                        })())
                    .Select(_ => Unit.Default));
            
            // Lets the view supply a stream importer and a file-name validator when a file must be
            // imported; the result is a BrokeredFileStatePayload.
            ImportFile = new Interaction<(Func<string, Task<global::System.IO.Stream>> Importer, Func<string, bool> Validator), BrokeredFileStatePayload>();

            // Matches only media-item installation updates whose ItemKey parses to a MediaKey
            // equal to this item's key; null updates or requests and unparsable keys are rejected.
            Func<InstallationStatusUpdate, bool> updateFilter = update =>
                update != null &&
                update.Request?.ItemType == InstallationItem.MediaItem &&
                MediaKey.TryParse(update.Request.ItemKey, out var mediaKey) &&
                mediaKey.Equals(MediaKey);

            // The same filter drives the base class's state tracking and the duration stream
            // below.
            SubscribeToInstallationStatusUpdates(libraryInstallationService!, updateFilter);

            // A duration can be known when the file name has no publication variation, or when the
            // key symbol belongs to PubsNotSupportingEditions.
            var durationCanBeKnown = publicationVariation == null ||
                                     PubMediaEx.PubsNotSupportingEditions.Contains(MediaKey.KeySymbol);

            // Only Complete and Encrypted updates can change the duration, since those are the
            // states where installed media exists.
            var durationSource = libraryInstallationService.InstallationStatusUpdates
                .Where(updateFilter)
                .Where(update => update.Status == InstallationStatus.Complete || update.Status == InstallationStatus.Encrypted)
                .Select(update =>
                {
                    var mediaCard = update.MediaCard;

                    // Without a card in the update, a cataloged item falls back to its own
                    // duration when durationCanBeKnown holds; otherwise the duration is null.
                    if (mediaCard == null)
                    {
                        return LibraryMediaItem?.IsCataloged == true
                            ? durationCanBeKnown ? LibraryMediaItem.Duration : (TimeSpan?)null
                            : (TimeSpan?)null;
                    }

                    return mediaCard.Duration;
                });

            // The starting value uses the card's duration when the duration cannot be known from
            // the item, and the item's own duration otherwise; for example, with a variation and
            // an unlisted symbol it starts from MediaCard.Duration, or null if there is no card.
            durationSource
                .StartWith(new[]
                {
                    !durationCanBeKnown
                        ? libraryMediaItem?.MediaCard?.Duration
                        : libraryMediaItem?.Duration
                })
                .ToPropertyEx(this, vm => vm.Duration)
                .DisposeWith(Disposables);
        }

        /// <summary>
        /// Views the base LibraryItem as a media item; it is null for uncataloged remote documents.
        /// </summary>
        private ILibraryMediaItem? LibraryMediaItem => (ILibraryMediaItem?)LibraryItem;

        /// <inheritdoc />
        public ImageSource ImageSource { get; }

        /// <summary>
        /// Set once from the factory's featureTitle argument and never changed.
        /// </summary>
        public string DocumentFeatureTitle { get; }

        /// <inheritdoc />
        public override string Title { get; }

        /// <inheritdoc />
        public MediaKey MediaKey { get; }

        /// <inheritdoc />
        [ObservableAsProperty]
        public TimeSpan? Duration { get; }

        /// <inheritdoc />
        public MediaSource Source => MediaSource.Localized;

        /// <inheritdoc />
        public override IEnumerable<LibraryItemMenuOutput>? MoreMenuOptions { get; }

        /// <inheritdoc />
        public override ReactiveCommand<Unit, Unit>? ShowMoreMenu { get; }

        /// <inheritdoc />
        public override ReactiveCommand<Unit, Unit>? Select { get; }

        /// <summary>
        /// Created unconditionally in the constructor despite the nullable type.
        /// </summary>
        public Interaction<(Func<string, Task<global::System.IO.Stream>> Importer, Func<string, bool> Validator), BrokeredFileStatePayload>? ImportFile { get; }

        /// <summary>
        /// Public so the view can bind to it; its behaviour comes from the subscription set up in
        /// CreateDocumentAsync.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Play { get; }

        /// <summary>
        /// Private, so it is reached only through the more menu.
        /// </summary>
        private ReactiveCommand<Unit, Unit> AddToPlaylist { get; }

        /// <summary>
        /// Exposed as a plain observable so subscribers cannot push values into the subject.
        /// </summary>
        IObservable<IPlayerViewModel> INavigateTo<IPlayerViewModel>.NavigateTo => _navigateToVideoPlayerSubject.AsObservable();

        IObservable<IPlaylistSelectorViewModel> INavigateTo<IPlaylistSelectorViewModel>.NavigateTo => _navigateToPlaylistSelectorSubject.AsObservable();

        /// <summary>
        /// Called from the Play pipeline for each non-null player.
        /// </summary>
        private async Task NavigateToPlayer(IPlayerViewModel player)
        {
            // Navigation is raised before the record call, so a slow or failing record does not
            // hold it up.
            _navigateToVideoPlayerSubject.OnNext(player);

            // Records the navigation against this item's MediaKey.
            await _popularityContest.RecordNavigationAsync(MediaKey);
        }
    }
}
