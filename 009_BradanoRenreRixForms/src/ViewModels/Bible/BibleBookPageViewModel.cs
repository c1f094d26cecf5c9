/*
 * A view model for one Bible book. It lists the book's chapter videos and lets the user switch the
 * Bible's language or download every chapter video at once. The constructor resolves any service
 * not passed in from the service locator. It then subscribes to Bible changes and to installations
 * of this Bible; either one rebuilds the book from the new current Bible and reloads the list.
 * LoadChildrenAsync builds one item per video attached to the book document and matches each to a
 * library item by track number. Subscriptions made anywhere in the class are tied to Disposables,
 * so they live until the view model is disposed.
 */
using CommonServiceLocator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Validation;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Core.Http;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.Gatekeeper;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Views;
using Bradano.RenreRix.Forms.Views.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Jwpub.Entity;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
	/// <summary>
	/// Displays Bible chapters in a collection
	/// </summary>
	public class BibleBookPageViewModel : CollectionViewModelBase<ILibraryMediaItemViewModel>, IBibleBookPageViewModel
	{
		/// <summary>
		/// Default wait between a catalog update and the pending-update check.
		/// </summary>
		private const int DefaultCatalogUpdateDelaySeconds = 2;

		private readonly ILibraryItemService _libraryItemService;
		private readonly IMediaSideloader _mediaSideloader;
		private readonly ILibraryInstallationService _libraryInstallationService;
		private readonly IBibleService _bibleService;
		private readonly IMepsUnit _mepsUnit;
		private readonly IPubMediaClient _pubMediaClient;
		private readonly ICatalogService _catalogService;
		private readonly IDialogService _dialogService;
		private readonly IPopupService _popupService;
		private readonly IEventAggregator _eventAggregator;
		private readonly IConnectivity _connectivity;
		private readonly IMediaMarkerViewModelGenerator _markerGenerator;
		private readonly IPlaylistPreferences _playlistPreferences;
		private readonly ISettings _settings;
		private readonly ICoachingTipCoordinator _coachingTipCoordinator;
		private readonly IPopularityContest _popularity;
		private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
		private readonly IPlaylistItemAdder _playlistItemAdder;

        /// <summary>
        /// Both `_bible` and `_bibleBook` are replaced when the current Bible changes or this Bible
        /// finishes installing, so later reads always see the latest Bible.
        /// </summary>
        private IBible _bible;
        private BibleBook _bibleBook;
        private string _title;

        /// <summary>
        /// Set from the book's standard name each time the children load.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { this.RaiseAndSetIfChanged(ref _title, value); }
        }

		public string EmptyStateLabel { get; }
		/// <summary>
		/// BookNumber and ChapterCount are taken from the first book in the constructor and are not
		/// updated when the book is rebuilt for another Bible.
		/// </summary>
		public int BookNumber { get; }
		public int ChapterCount { get; }

		/// <summary>
		/// Emits whether this Bible has an update waiting, queried again on each HasLoaded change
		/// and after each catalog update.
		/// </summary>
		public IObservable<bool> HasPendingUpdate { get; private set; }

		public Interaction<InformDialog, Unit> Inform { get; }
		public Interaction<PromptDialog, PromptOption> Prompt { get; }

		/// <param name="catalogUpdateDelaySeconds">The delay in seconds before checking for Bible book updates after catalog update</param>
		public BibleBookPageViewModel(
			IBible bible,
			BibleBook bibleBook,
			IMediaMarkerViewModelGenerator markerGenerator = null,
			IPlaylistPreferences playlistPreferences = null,
			ILibraryItemService libraryItemService = null,
			IMediaSideloader mediaSideloader = null,
			ILibraryInstallationService libraryInstallationService = null,
			IImageLocatorService imageLocatorService = null,
			IBibleService bibleService = null,
			IMepsUnit mepsUnit = null,
			IPubMediaClient pubMediaClient = null,
			ICatalogService catalogService = null,
			int catalogUpdateDelaySeconds = DefaultCatalogUpdateDelaySeconds,
			IDialogService dialogService = null,
			IPopupService popupService = null,
			IEventAggregator eventAggregator = null,
			IConnectivity connectivity = null,
			ISettings settings = null,
			ICoachingTipCoordinator coachingTipCoordinator = null,
			IPopularityContest popularity = null,
			IPlaylistSelectorViewModelGenerator playlistSelectorGenerator = null,
			IPlaylistItemAdder playlistItemAdder = null)
		{
			// Both are dereferenced below, so null is rejected at once.
			Requires.NotNull(bible, nameof(bible));
			Requires.NotNull(bibleBook, nameof(bibleBook));

			_bible = bible;
			_bibleBook = bibleBook;

			_markerGenerator = markerGenerator ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
			_playlistPreferences = playlistPreferences ?? ServiceLocator.Current.GetInstance<IPlaylistPreferences>();
			_libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
			_mediaSideloader = mediaSideloader ?? ServiceLocator.Current.GetInstance<IMediaSideloader>();
			_libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
			_imageLocatorService = imageLocatorService ?? ServiceLocator.Current.GetInstance<IImageLocatorService>();
			_bibleService = bibleService ?? ServiceLocator.Current.GetInstance<IBibleService>();
			_mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
			_pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
			_catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
			_dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
			_popupService = popupService ?? ServiceLocator.Current.GetInstance<IPopupService>();
			_eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
			_connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
			_settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
			_coachingTipCoordinator = coachingTipCoordinator ?? ServiceLocator.Current.GetInstance<ICoachingTipCoordinator>();
			_popularity = popularity ?? ServiceLocator.Current.GetInstance<IPopularityContest>();
			_playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
			_playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();

			Inform = new Interaction<InformDialog, Unit>();
			Prompt = new Interaction<PromptDialog, PromptOption>();

			// A change of current Bible, or an installation event for the same publication key as
			// the current `_bible`, triggers a reload. A null publication card counts as no match.
			Observable.Merge(
				from _ in _bibleService.CurrentBibleChangeEvents select Unit.Default,
				from e in _libraryInstallationService.InstallationStatusUpdates
				where e.Status == InstallationStatus.Installed
				where e.PublicationCard?.PublicationKey.Equals(_bible.PublicationKey) ?? false
				select Unit.Default
				).Select(
				async _ =>
				{
					// The book is found again by number in the new Bible, using that Bible's
					// citation info and language id. For example, book 40 stays book 40 in the new
					// language.
					_bible = await _bibleService.GetCurrentBibleAsync();
					_bibleBook = _mepsUnit.GetBibleBook(
						(int)_bibleBook.Info.BookNumber,
						_bible.BibleInfoForCitations,
						_mepsUnit.GetLanguage(_bible.PublicationKey.MepsLanguage).Id
						);
					// Loading is switched back on before TryLoadingAsync so the list is rebuilt
					// from the new book.
					CanLoad = true;

					await TryLoadingAsync();
				}
				).Subscribe().DisposeWith(Disposables);

			// Any HasLoaded change fires a query, whether the value became true or false. Only
			// catalog updates that report true fire one, and only after the delay.
			HasPendingUpdate = Observable
				.Merge(
					this.ObservableForProperty(q => q.HasLoaded).Select(q => q.Value),
					_catalogService.CatalogUpdated.Where(update => update).Delay(TimeSpan.FromSeconds(catalogUpdateDelaySeconds))
					)
				.Select(
					async _ => await _libraryItemService.GetHasPendingUpdateAsync(_bible.PublicationKey, true)
					)
				.Concat();

			// ChapterCount counts the book's chapter locations, not the videos found at load time.
			BookNumber = (int)_bibleBook.Info.BookNumber;
			ChapterCount = _bibleBook.Chapters.Count();
			EmptyStateLabel = Bradano.RenreRix.App.Strings.AppResources.message_no_verses_available;
		}

		public async Task ShowLanguageSelectorAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex)
		{
			// The selector is built for this book in the current Bible's publication.
			var languageSelectorViewModel = new BibleBookLanguageSelectorViewModel(
				_bible.PublicationKey,
				(int)_bibleBook.Info.BookNumber,
				_libraryItemService);

			// Only the first choice that differs from the current Bible is acted on; Take(1)
			// ignores later picks. Choosing the current language leaves the Bible as it is and
			// does not dismiss the dialog.
			Observable.Merge(
				languageSelectorViewModel.SelectedViewModelChangeEvents
				.Where(ev => !_bible.PublicationKey.Equals(ev.SelectedViewModel.PublicationKey))
				.Take(1)
				.Select(
					ev => _bibleService.SetCurrentBibleAsync(ev.SelectedViewModel.PublicationKey)
				)
				).Do(async _ =>
				{
					// The dialog is closed after the new Bible has been asked to become current.
					await _dialogService.DismissAsync();
				}).Subscribe().DisposeWith(Disposables);

			var dialog = new Services.Dialog.Dialog(new Xamarin.Forms.ContentPage {
				Title = Bradano.RenreRix.App.Strings.AppResources.action_languages,
				Content = new PublicationLanguageSelectorView { BindingContext = languageSelectorViewModel }
			}, Bradano.RenreRix.App.Strings.AppResources.action_cancel);

			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(
				((Xamarin.Forms.Page)dialog.Content).On<Xamarin.Forms.PlatformConfiguration.iOS>(),
				true);

			// The language list is loaded before the dialog is shown.
			await languageSelectorViewModel.TryLoadingAsync();
			await _dialogService.ShowAsync(dialog, anchor, anchorToolbarItemIndex);
		}

        public async Task ShowDownloadAllMenuAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex)
        {
            // The executor wraps the download gatekeeper. The media query uses it, and so does the
            // later download call.
            var conditionalExecutor = SettingsOptionConditionalExecutor.FromDownloadGatekeeper(
                    this.GatekeeperAsync(),
                    this,
                    _connectivity,
                    _eventAggregator
                    );

            var allMedia = (await _pubMediaClient.QueryForBibleBookAsync(_bible.PublicationKey, (int)_bibleBook.Info.BookNumber, _mepsUnit, this, conditionalExecutor)).ToList();
            if (allMedia != null && allMedia.Count > 0)
            {
                // If the gatekeeper sent the user toward settings, the settings page is opened and
                // the download menu is not shown.
                var showSettingsNavigated = await conditionalExecutor.NavigatedToSettings.FirstAsync();
                if (showSettingsNavigated)
                {
                    _eventAggregator.GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(Settings.ISettingsViewModel));
                    return;
                }

                // Duplicate metadata is dropped by the set, and the options are sorted by label.
                // Each button reads "Download", the label, and the size in brackets.
                var downloadOptions = ChildViewModels.PrepareForDownloadAll(new HashSet<VideoMetadata>(allMedia.Select(m => m.ToVideoMetadata())))
                    .OrderBy(meta => meta.Label)
                    .ToList();

                var options = downloadOptions
                    .Select(m => new Services.Popup.PopupButton(Bradano.RenreRix.App.Strings.AppResources.action_download + " " + m.Label + " (" + Core.Helpers.FileSize.GetLabel(m.Size) + ")", Services.Popup.PopupButtonType.Default));

                var popup = new Services.Popup.Popup(options, action: Bradano.RenreRix.App.Strings.AppResources.action_download_all);

                int index = await _popupService.ShowAsync(popup, anchor, anchorToolbarItemIndex);
                // An index outside the option list, such as -1, leaves the method without
                // downloading.
                if (index < downloadOptions.Count && index >= 0)
                {
                    var selected = downloadOptions[index];
                    try
                    {
                        // DownloadAllAsync is passed the chosen option's total size, its third
                        // element and the same executor.
                        var f = await ChildViewModels.DownloadAllAsync(selected.Size, selected.Item3, conditionalExecutor, _libraryInstallationService);

                        if (f.Error != null)
                        {
                            // On any reported error, all running downloads are cancelled first.
                            await _libraryInstallationService.TryCancelAllDownloadsAsync();

                            // No connection shows the no-internet alert. Any other error is thrown
                            // here and caught by the general catch below, which shows the generic
                            // failure alert.
                            if (f.Error.NotConnected == true)
                                await Dialogs.AlertAsync(AlertDialog.Create().NoInternet());
                            else
                                throw new Exception();
                        }
                    }
                    catch (InsufficientDiskSpaceException)
                    {
                        // This handler comes before the general catch, so a lack of disk space
                        // gets its own message.
                        await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailedInsufficientSpace());
                    }
                    catch
                    {
                        await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailed());
                    }
                }
            }
        }

		protected override async Task<IEnumerable<ILibraryMediaItemViewModel>> LoadChildrenAsync()
		{
			Title = _bibleBook.Names.StandardBookName;

			var libraryMediaItems = await _libraryItemService.GetLibraryMediaItemsAsync(_bible, _bibleBook.Info);

			// Chapter locations keyed by chapter number. ToDictionary throws if two locations
			// share a number.
			var chapterLocationsLookup = _bibleBook.Chapters.ToDictionary(location => (int)location.ChapterNumber, location => location);
			var chapterDoc = this._bible.GetBookDocument(_bibleBook.Info.BookNumber);
			// Only video multimedia of the book document counts. Each item's track number is used
			// as its chapter number.
			var multimedia = _bible.GetDocumentMultimedia(chapterDoc.MepsDocumentId, MajorMediaType.Video).Select(dm => dm.Multimedia);

			// After HasLoaded first changes, sideloading is searched on the task pool, only for
			// videos whose tracks belong to non-local library items.
			Observable.Take(this.ObservableForProperty(vm => vm.HasLoaded), 1).ObserveOn(RxApp.TaskpoolScheduler).Select(
				async _ =>
				{
					var remoteTracks = libraryMediaItems.Where(item => !item.IsLocal).Select(item => item.MediaKey.Track);
					await _mediaSideloader.FindJwpubMultimediaDocumentFilesAsync(multimedia.Where(mm => remoteTracks.Contains((int)mm.Track.Value)));
				}
				).Subscribe().DisposeWith(Disposables);

			// `cacheFolder` is fetched here but not used later in the method.
			var cacheFolder = await FileStorage.GetKnownFolderAsync(KnownFolder.Temporary);

			// Items are built in track order, and Task.WhenAll keeps that order. A track with no
			// chapter location, or with no value, throws here.
			return await Task.WhenAll(multimedia.OrderBy(mm => (int)mm.Track.Value).Select(
				mm =>
				{
					// A video is matched to a library item whose media key has the same track. For
					// example, track 3 is matched to the item with track 3 and placed at chapter
					// 3's location.
					var libraryMediaItem = libraryMediaItems.FirstOrDefault(item => item.MediaKey.Track == (int?)mm.Track);
					if (libraryMediaItem == null)
					{
						// Add uncataloged remote track
						return LibraryMediaTocGridItemViewModel.CreateUncatalogedRemoteBibleChapterAsync(
							_bible,
							chapterLocationsLookup[(int)mm.Track.Value],
							_markerGenerator,
							_mediaSideloader,
							_pubMediaClient,
							_catalogService,
							_libraryInstallationService,
							_mepsUnit,
							_eventAggregator,
							_settings,
							_connectivity,
							_coachingTipCoordinator,
							_popularity,
							_playlistSelectorGenerator,
							_playlistItemAdder
							);
					}

					// A matched track gets a view model built from its library item. Otherwise it
					// gets the uncataloged remote form above, which is built from the chapter
					// location alone.
					return LibraryMediaTocGridItemViewModel.CreateBibleChapterAsync(
						libraryMediaItem,
						_bible,
						chapterLocationsLookup[(int)mm.Track.Value],
						_markerGenerator,
						_mediaSideloader,
						_pubMediaClient,
						_catalogService,
						_libraryInstallationService,
						_mepsUnit,
						_eventAggregator,
						_settings,
						_connectivity,
						_coachingTipCoordinator,
						_popularity,
						_playlistSelectorGenerator,
						_playlistItemAdder
						);

				}));
		}
	}
}
