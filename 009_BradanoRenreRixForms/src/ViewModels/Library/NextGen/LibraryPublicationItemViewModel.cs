/*
 * Builds the view model for one publication tile in the library: it copies display data from the
 * library item, wires the select, open and more-menu commands, and tracks installation progress
 * for that one publication. Instances come from CreateAsync or CreateForLanguageAsync. These fill
 * any service argument left null from the service locator, await the item's initial logical state
 * and aggregate download size, and then call the private constructor. Opening goes either through
 * the Bible service and a published navigation event, or through a subject that emits a
 * table-of-contents view model to observers of INavigateTo. Image lookup starts in the constructor
 * and later sets CacheType and ImageSource.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using FFImageLoading.Cache;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Validation;
using Xamarin.Forms;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.ViewModels.Bible;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.PubMedia;
using Plugin.Connectivity.Abstractions;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public sealed partial class LibraryPublicationItemViewModel : LibraryItemViewModelBase,
                                                          ILibraryPublicationItemViewModel,
                                                          INavigateTo<IPublicationTocViewModel>
    {
        /// <summary>
        /// Expects fully resolved services, which the factories supply. promptForPubliclyReserved
        /// is passed on to the select logic, and desiredImageSize decides whether any image lookup
        /// runs.
        /// </summary>
        private LibraryPublicationItemViewModel(ILibraryPublicationItem libraryPublicationItem,
                                                LibraryItemLogicalState initialState,
                                                long aggregateFileSize,
                                                SizeF desiredImageSize,
                                                bool promptForPubliclyReserved,
                                                IPublicationCollection publicationCollection,
                                                IMediaCollection mediaCollection,
                                                ICatalogService catalogService,
                                                ICatalogRemoteApiService catalogRemoteApiService,
                                                IPubMediaClient pubMediaClient,
                                                ILibraryInstallationService libraryInstallationService,
                                                IImageLocatorService imageLocatorService,
                                                IMepsUnit mepsUnit,
                                                IBibleService bibleService,
                                                IEventAggregator eventAggregator,
                                                IConnectivity connectivity,
                                                IPopularityContest popularityContest)
            : base(initialState)
        {
            // Each dependency is checked before any state is set, so a missing service fails at
            // construction rather than later inside a command.
            Requires.NotNull(libraryPublicationItem, nameof(libraryPublicationItem));
            Requires.NotNull(publicationCollection, nameof(publicationCollection));
            Requires.NotNull(mediaCollection, nameof(mediaCollection));
            Requires.NotNull(catalogService, nameof(catalogService));
            Requires.NotNull(catalogRemoteApiService, nameof(catalogRemoteApiService));
            Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
            Requires.NotNull(libraryInstallationService, nameof(libraryInstallationService));
            Requires.NotNull(imageLocatorService, nameof(imageLocatorService));
            Requires.NotNull(mepsUnit, nameof(mepsUnit));
            Requires.NotNull(bibleService, nameof(bibleService));
            Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Requires.NotNull(connectivity, nameof(connectivity));
            Requires.NotNull(popularityContest, nameof(popularityContest));

            // Only these four services are kept as fields because the navigation methods need them
            // after construction; the other services are captured by the command lambdas below.
            _publicationCollection = publicationCollection;
            _bibleService = bibleService;
            _eventAggregator = eventAggregator;
            _popularityContest = popularityContest;
            // Backs the explicit INavigateTo implementation; NavigateToPublication pushes each
            // table-of-contents view model it creates into this subject.
            _navigateToPublicationSubject = new Subject<IPublicationTocViewModel>();

            LibraryItem = libraryPublicationItem;
            PublicationKey = libraryPublicationItem.PublicationKey;
            Title = libraryPublicationItem.Title;
            ShortTitle = libraryPublicationItem.ShortTitle;

            // IssueTitle is set only for periodicals and otherwise keeps its default value.
            if (libraryPublicationItem.IsPeriodical)
            {
                IssueTitle = libraryPublicationItem.IssueTitle;
            }

            // The shared helper does the selection work and receives the state machine so it can
            // move the tile between states. The can-execute signal comes from the same state
            // machine, so the command enables and disables as the state changes.
            Select = ReactiveCommand.CreateFromTask(async () =>
                                        await LibraryItemViewModelEx.SelectAsync(this,
                                            libraryPublicationItem,
                                            StateMachine,
                                            promptForPubliclyReserved,
                                            libraryInstallationService,
                                            catalogService,
                                            catalogRemoteApiService,
                                            pubMediaClient,
                                            connectivity,
                                            eventAggregator,
                                            mepsUnit),
                                LibraryItemViewModelEx.GetSelectCanExecute(StateMachine));
            // Subscribing to ThrownExceptions keeps a failure in SelectAsync out of
            // RxApp.DefaultExceptionHandler; the error is logged and the command stays usable.
            Select.ThrownExceptions.Subscribe(ex => this.Log().Error(ex, "Error encountered on Select"));

            // Can-execute comes from the play condition of the state machine, so Open is gated
            // separately from Select.
            Open = ReactiveCommand.CreateFromTask(async () =>
            {
                // A publication type value of 1 takes the Bible path. Every other value, including
                // every other key in PubTypeImagePaths, builds a table-of-contents view model
                // instead.
                await (libraryPublicationItem.PublicationType.Value == 1
                    ? NavigateToBible() // Bible
                    : NavigateToPublication());
            }, LibraryItemViewModelEx.GetPlayCanExecute(StateMachine));

            // The menu offers a single delete option, which is also the only case the ShowMoreMenu
            // switch handles.
            MoreMenuOptions = new List<LibraryItemMenuOutput>
            {
                LibraryItemMenuOutput.CreateOption(LibraryItemMenuOutput.Type.DeleteSelected)
            };

            // Handle asks the view through the interaction and yields the chosen output. Select
            // turns each choice into a Task, and Concat awaits those tasks in order, so the
            // command finishes only after any uninstall has completed.
            ShowMoreMenu = ReactiveCommand.CreateFromObservable(() =>
                                           PromptMenuSelection.Handle(MoreMenuOptions)
                                                              .Select(async output =>
                                                              {
                                                                  // Any output type other than DeleteSelected falls
                                                                  // through, and the command yields Unit without doing
                                                                  // anything.
                                                                  switch (output.OutputType)
                                                                  {
                                                                      case LibraryItemMenuOutput.Type.DeleteSelected:

                                                                          // Checks for locally installed media tied to this
                                                                          // publication; the result decides whether the user
                                                                          // is asked before the delete.
                                                                          var associatedMedia = await libraryInstallationService.CheckForLocalAssociatedMediaAsync(libraryPublicationItem);

                                                                          if (associatedMedia)
                                                                          {
                                                                              // Only a Continue answer proceeds. Any other answer
                                                                              // leaves both the publication and its media
                                                                              // installed.
                                                                              var confirmDelete = await Prompt.Handle(PromptDialog.AssociatedMedia);

                                                                              if (confirmDelete == PromptOption.Continue)
                                                                              {
                                                                                  // associatedMedia is true on this branch, so the
                                                                                  // uninstall also covers the associated media.
                                                                                  await libraryInstallationService.UninstallAsync(libraryPublicationItem, associatedMedia);
                                                                              }
                                                                          }
                                                                          else
                                                                          {
                                                                              // No local media was found, so the publication is
                                                                              // removed without a prompt and without touching
                                                                              // media.
                                                                              await libraryInstallationService.UninstallAsync(libraryPublicationItem, false);
                                                                          }

                                                                          break;
                                                                  }

                                                                  return Unit.Default;
                                                              }).Concat());

            // Matches installation status updates to this tile. The request must be a publication,
            // and its ItemKey must parse to a key equal to this one. A null update or null request
            // fails the type pattern and returns false. An unparseable key also returns false, so
            // a media request with the same key string is rejected at the first check.
            Func<InstallationStatusUpdate, bool> isThisPublication = update =>
                                                             update?.Request?.ItemType is InstallationItem.Publication
                                                          && PublicationKey.TryParse(update.Request.ItemKey, out var key)
                                                          && key.Equals(PublicationKey);

            // The filter keeps progress updates for other items from changing this tile's state.
            SubscribeToInstallationStatusUpdates(libraryInstallationService, isThisPublication);

            // TileImage.None, which CreateForLanguageAsync passes, skips both the placeholder and
            // the image lookup, so PlaceholderImagePath and ImageSource keep their defaults.
            if (desiredImageSize != TileImage.None)
            {
                // The placeholder is chosen by publication type, with a generic tile for types
                // missing from the table. For example, type 2 gives the books thumbnail, and type
                // 3, which has no entry, gives tile_generic_small.png.
                PlaceholderImagePath = PubTypeImagePaths
                                        .ContainsKey(libraryPublicationItem.PublicationType.Value)
                                     ? PubTypeImagePaths[libraryPublicationItem.PublicationType.Value].ToPlatformPath()
                                     : "tile_generic_small.png".ToPlatformPath();

                // Local items resolve their image on the device and are always cached in memory
                // only. Remote items choose the cache tier from the result.
                if (libraryPublicationItem.IsLocal)
                {
                    // The lookup is not awaited, so the constructor returns before the image is
                    // known. Do sets CacheType on whichever thread completes the task, ahead of
                    // ObserveOn. ImageSource is then assigned on the main thread, after CacheType.
                    libraryPublicationItem.LocateLocalImageSourceAsync(
                                               desiredImageSize,
                                               PlaceholderImagePath,
                                               imageLocatorService)
                                          .ToObservable()
                                          .Do(_ => CacheType = CacheType.Memory)
                                          .ObserveOn(RxApp.MainThreadScheduler)
                                          .Subscribe(source => ImageSource = source);
                }
                else
                {
                    // The remote lookup returns a tuple. A full-size image is cached in every tier
                    // (CacheType.All); anything else, such as the placeholder, is cached in memory
                    // only.
                    libraryPublicationItem.LocateRemoteImageSourceAsync(
                                               desiredImageSize,
                                               PlaceholderImagePath,
                                               imageLocatorService)
                                          .ToObservable()
                                          .Do(source => CacheType = source.isFullSizeImage
                                                  ? CacheType.All
                                                  : CacheType.Memory)
                                          .ObserveOn(RxApp.MainThreadScheduler)
                                          .Subscribe(source => ImageSource = source.source);
                }
            }

            // Must be assigned before SearchKey, which lower-cases LanguageName directly.
            LanguageName = libraryPublicationItem.GetLocalizedLanguageName(mepsUnit);
            // Formats the aggregate download size that the factory awaited before construction.
            FileSizeLabel = FileSize.GetLabel(aggregateFileSize);

            // Joins the lower-cased language name, title, short title and key symbol with single
            // spaces. string.Concat treats a null part as empty, and only the key symbol gets an
            // explicit empty fallback. For example, language "English", title "Sample", no short
            // title and symbol "abc" give "english sample  abc", with two spaces where the short
            // title would be.
            SearchKey = string.Concat(
                LanguageName.ToLower(), ' ',
                libraryPublicationItem.Title?.ToLower(), ' ',
                libraryPublicationItem.ShortTitle?.ToLower(), ' ',
                libraryPublicationItem.PublicationKey?.KeySymbol?.ToLower() ?? string.Empty);
        }

        /// <summary>
        /// AsObservable hides OnNext from subscribers. Values arrive on the thread that runs
        /// NavigateToPublication, and because a plain Subject does not replay, only current
        /// subscribers see them.
        /// </summary>
        IObservable<IPublicationTocViewModel> INavigateTo<IPublicationTocViewModel>.NavigateTo
            => _navigateToPublicationSubject.AsObservable();

        /// <summary>
        /// Gets the formatted file size of the library item
        /// </summary>
        [Reactive]
        public string FileSizeLabel
        {
            get;
            // Assigned once, in the constructor.
            private set;
        }

        /// <summary>
        /// Gets the image of the library item
        /// </summary>
        [Reactive]
        public ImageSource ImageSource
        {
            get;
            // Set on the main thread when the image lookup completes. It stays null while the
            // lookup runs and whenever the desired size is TileImage.None.
            private set;
        }

        /// <summary>
        /// Gets the cache type of the image of the library item
        /// </summary>
        [Reactive]
        public CacheType CacheType
        {
            get;
            // Written by the image pipeline's Do step before ImageSource is assigned, so a view
            // that reads both sees the matching cache tier once the image arrives.
            private set;
        }

        /// <summary>
        /// Factory for tiles that show an image. It enables the publicly-reserved prompt on select.
        /// </summary>
        public static async Task<LibraryPublicationItemViewModel> CreateAsync(
            ILibraryPublicationItem libraryPublicationItem,
            SizeF desiredImageSize,
            IPublicationCollection publicationCollection = default,
            IMediaCollection mediaCollection = default,
            ICatalogService catalogService = default,
            ICatalogRemoteApiService catalogRemoteApiService = default,
            IPubMediaClient pubMediaClient = default,
            ILibraryInstallationService libraryInstallationService = default,
            IImageLocatorService imageLocatorService = default,
            IMepsUnit mepsUnit = default,
            IBibleService bibleService = default,
            IEventAggregator eventAggregator = default,
            IConnectivity connectivity = default,
            IPopularityContest popularityContest = default)
        {
            // Each argument left at default is resolved from the global service locator, and a
            // supplied instance is used as is.
            publicationCollection = publicationCollection
                                 ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            mediaCollection = mediaCollection
                           ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
            catalogService = catalogService
                          ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            catalogRemoteApiService = catalogRemoteApiService
                                   ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
            pubMediaClient = pubMediaClient
                          ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            libraryInstallationService = libraryInstallationService
                                      ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            imageLocatorService = imageLocatorService
                               ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
            mepsUnit = mepsUnit
                    ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            bibleService = bibleService
                        ?? ServiceLocator.Current.GetInstance<IBibleService>();
            eventAggregator = eventAggregator
                           ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            connectivity = connectivity
                        ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            popularityContest = popularityContest
                             ?? ServiceLocator.Current.GetInstance<IPopularityContest>();

            var capturedLibraryPublicationItem = libraryPublicationItem;

            // The base constructor needs the logical state, so it is awaited from the installation
            // service before construction.
            var initialState = await libraryPublicationItem.GetInitialStateAsync(libraryInstallationService);

            // Summed from the media collection; it becomes FileSizeLabel.
            var aggregateFileSize = await libraryPublicationItem.GetAggregateDownloadSizeAsync(mediaCollection);

            // The literal true is promptForPubliclyReserved.
            return new LibraryPublicationItemViewModel(
                capturedLibraryPublicationItem,
                initialState,
                aggregateFileSize,
                desiredImageSize,
                true,
                publicationCollection,
                mediaCollection,
                catalogService,
                catalogRemoteApiService,
                pubMediaClient,
                libraryInstallationService,
                imageLocatorService,
                mepsUnit,
                bibleService,
                eventAggregator,
                connectivity,
                popularityContest);
        }

        /// <summary>
        /// Factory for language-list rows. It differs from CreateAsync only in passing
        /// TileImage.None, so no image is looked up, and false, so select does not prompt.
        /// </summary>
        public static async Task<LibraryPublicationItemViewModel> CreateForLanguageAsync(
            ILibraryPublicationItem libraryPublicationItem,
            IPublicationCollection publicationCollection = default,
            IMediaCollection mediaCollection = default,
            ICatalogService catalogService = default,
            ICatalogRemoteApiService catalogRemoteApiService = default,
            IPubMediaClient pubMediaClient = default,
            ILibraryInstallationService libraryInstallationService = default,
            IImageLocatorService imageLocatorService = default,
            IMepsUnit mepsUnit = default,
            IBibleService bibleService = default,
            IEventAggregator eventAggregator = default,
            IConnectivity connectivity = default,
            IPopularityContest popularityContest = default)
        {
            // Services are resolved the same way as in CreateAsync.
            publicationCollection = publicationCollection
                                 ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            mediaCollection = mediaCollection
                           ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
            catalogService = catalogService
                          ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            catalogRemoteApiService = catalogRemoteApiService
                                   ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
            pubMediaClient = pubMediaClient
                          ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
            libraryInstallationService = libraryInstallationService
                                      ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            imageLocatorService = imageLocatorService
                               ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
            mepsUnit = mepsUnit
                    ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            bibleService = bibleService
                        ?? ServiceLocator.Current.GetInstance<IBibleService>();
            eventAggregator = eventAggregator
                           ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            connectivity = connectivity
                        ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            popularityContest = popularityContest
                             ?? ServiceLocator.Current.GetInstance<IPopularityContest>();

            var capturedLibraryPublicationItem = libraryPublicationItem;

            var initialState = await libraryPublicationItem.GetInitialStateAsync(libraryInstallationService);

            var aggregateFileSize = await libraryPublicationItem.GetAggregateDownloadSizeAsync(mediaCollection);

            // TileImage.None disables every image step in the constructor; false turns off the
            // publicly-reserved prompt.
            return new LibraryPublicationItemViewModel(
                capturedLibraryPublicationItem,
                initialState,
                aggregateFileSize,
                TileImage.None,
                false,
                publicationCollection,
                mediaCollection,
                catalogService,
                catalogRemoteApiService,
                pubMediaClient,
                libraryInstallationService,
                imageLocatorService,
                mepsUnit,
                bibleService,
                eventAggregator,
                connectivity,
                popularityContest);
        }

        /// <summary>
        /// Sets the current Bible before publishing the navigation request, so the Bible view
        /// opened by that request finds this publication already selected. The popularity record is
        /// written last.
        /// </summary>
        private async Task NavigateToBible()
        {
            await _bibleService.SetCurrentBibleAsync(PublicationKey);

            // The request carries only the target view-model interface type; the receiver of the
            // event decides how to show it.
            _eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(IBibleViewModel));
            // Counts this navigation toward the publication's popularity once the navigation has
            // been requested.
            await _popularityContest.RecordNavigationAsync(PublicationKey);
        }

        private async Task NavigateToPublication()
        {
            // Builds the table of contents from the key and the collection. Any failure here ends
            // Open before anything is emitted or recorded.
            var publicationTocViewModel = await Publications.PublicationTocViewModel.CreateAsync(
                                                 PublicationKey, _publicationCollection);

            // Only current subscribers to NavigateTo receive the view model, because the subject
            // does not buffer values.
            _navigateToPublicationSubject.OnNext(publicationTocViewModel);

            // Recorded after emission, so the popularity record follows the navigation, as it does
            // on the Bible path.
            await _popularityContest.RecordNavigationAsync(PublicationKey);
        }

        /// <summary>
        /// Maps publication type values to placeholder thumbnail files. The constructor checks
        /// ContainsKey first, so a type without an entry falls back to the generic tile.
        /// </summary>
        private static readonly Dictionary<int, string> PubTypeImagePaths = new Dictionary<int, string>
        {
            [22] = "pub_type_article_series_thmb.png",
            [13] = "pub_type_awake_thmb.png",
            [1] = "pub_type_bible_thmb.png",
            [2] = "pub_type_books_thmb.png",
            [4] = "pub_type_brochures_thmb.png",
            [5] = "pub_type_calendars_thmb.png",
            [20] = "pub_type_curriculums_thmb.png",
            [17] = "pub_type_guidelines_thmb.png",
            [6] = "pub_type_index_thmb.png",
            [18] = "pub_type_information_packet_thmb.png",
            [7] = "pub_type_kingdom_ministry_thmb.png",
            [30] = "pub_type_meeting_workbooks_thmb.png",
            [31] = "pub_type_programs_thmb.png",
            [8] = "pub_type_talk_outlines_thmb.png",
            [9] = "pub_type_tours_thmb.png",
            [10] = "pub_type_tracts_thmb.png",
            [14] = "pub_type_bradano_thmb.png"
        };
    }
}
