/*
 * Shows a Bible book's table of contents as a collection of media item view models, and builds a
 * download-all menu for the book's videos. The constructor wires reactive pipelines off the Bible
 * service: a replayed stream maps the current Bible to the book document's video multimedia. A
 * Bible change, or the installation of the current Bible's publication, swaps in the current
 * Bible, re-resolves the same book number in it and reloads the collection. The download-all
 * command queries remote media, offers one option per resolution label and, when an option is
 * chosen, checks free space and enqueues installs for tracks not yet installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Core.IO;
using IFileStorage = Bradano.Meps.XPlat.IO.IFileStorage;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services;
using Bradano.RenreRix.Services.DataTransfer.Library;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;
using BibleBook = Bradano.Meps.MepsUnit.Entity.BibleBook;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public partial class BibleBookTocViewModel
        : CollectionViewModelBase<IMediaItemViewModel>,
          IBibleBookTocViewModel
    {
        private const int PubMediaApiCallTimeout = 3;
        private readonly IMediaSideloader _mediaSideloader;
        private readonly ILibraryInstallationService _libraryInstallationService;
        /// <summary>
        /// Maps chapter number to its location, built once on first access from whichever book
        /// `_bibleBook` holds at that moment; `ToDictionary` throws if two chapters share a number.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<int, ChapterLocation>> _chapterLocationsLookup;
        private readonly IBibleService _bibleService;
        /// <summary>
        /// Latest list of video multimedia for this book's document in the current Bible, replayed
        /// to late subscribers.
        /// </summary>
        private readonly IObservable<IEnumerable<Multimedia>> _multimedia;
        private readonly IMepsUnit _mepsUnit;
        private readonly IPubMediaLibraryQueries _pubMedia;
        private readonly ILibraryItemViewModelGenerator _libraryItemViewModelGenerator;
        private readonly IMediaCollection _mediaCollection;
        private readonly IConditionalExecutorProvider _guards;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        /// <summary>
        /// `_bible` and `_bibleBook` are replaced whenever the Bible changes or its publication
        /// finishes installing, so lambdas read them at run time, not construction time.
        /// </summary>
        private IBible _bible;
        private BibleBook _bibleBook;
        private string _title;

        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } =
            new Interaction<PromptDialog, PromptOption>();

        public BibleBookTocViewModel(
            IBible bible,
            BibleBook bibleBook,
            IMediaCollection mediaCollection,
            IMepsUnit mepsUnit,
            IPubMediaLibraryQueries pubMedia,
            IMediaSideloader mediaSideloader,
            ILibraryInstallationService libraryInstallationService,
            IBibleService bibleService,
            IConditionalExecutorProvider guards,
            ILibraryItemViewModelGenerator libraryItemViewModelGenerator,
            ILanguageSelectorGenerator languageSelectorGenerator,
            IShareViewModelGenerator shareGenerator,
            IFileStorage fileStorage,
            IPreferences preferences)
        {
            _bible = bible ?? throw new ArgumentNullException(nameof(bible));
            _bibleBook = bibleBook ?? throw new ArgumentNullException(nameof(bibleBook));
            _mediaSideloader = mediaSideloader ?? throw new ArgumentNullException(nameof(mediaSideloader));
            _libraryInstallationService =
                libraryInstallationService ?? throw new ArgumentNullException(nameof(libraryInstallationService));
            _bibleService = bibleService ?? throw new ArgumentNullException(nameof(bibleService));
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _pubMedia = pubMedia ?? throw new ArgumentNullException(nameof(pubMedia));
            _libraryItemViewModelGenerator =
                libraryItemViewModelGenerator ?? throw new ArgumentNullException(nameof(libraryItemViewModelGenerator));
            _mediaCollection = mediaCollection ?? throw new ArgumentNullException(nameof(mediaCollection));
            _guards = guards ?? throw new ArgumentNullException(nameof(guards));
            _fileStorage = fileStorage ?? throw new ArgumentNullException(nameof(fileStorage));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            // `shareGenerator` is not stored in a field; it is only captured by the `ShareLink`
            // lambda below.
            if (shareGenerator == null) throw new ArgumentNullException(nameof(shareGenerator));

            // Each change event fetches the current Bible asynchronously; `StartWith` seeds the
            // stream with the constructor's Bible so a value exists before any change, and
            // `Replay(1)` keeps only the newest multimedia list.
            var sub = _bibleService.CurrentBibleChangeEvents
                .SelectMany(change => _bibleService.GetCurrentBibleAsync())
                .StartWith(bible)
                .Select(currentBible =>
                    currentBible
                        .GetDocumentMultimedia(
                            currentBible.GetBookDocument(_bibleBook.Info.BookNumber).MepsDocumentId,
                            MajorMediaType.Video)
                        .Select(dm => dm.Multimedia))
                .Replay(1);
            // Connecting here starts the pipeline immediately, so `FirstAsync` in the menu action
            // gets a buffered value; the connection lives until `Disposables` is disposed.
            sub.Connect().DisposeWith(Disposables);
            _multimedia = sub;

            _chapterLocationsLookup = new Lazy<IReadOnlyDictionary<int, ChapterLocation>>(() =>
                _bibleBook.Chapters.ToDictionary(location => (int) location.ChapterNumber, location => location));

            // The language comes from `_bible` when the command runs, while the book number is the
            // constructor argument's.
            ShareLink = ReactiveCommand.Create(
                () => shareGenerator.CreateShareBibleBookLink(_bible.PublicationKey.MepsLanguage,
                    (int) bibleBook.Info.BookNumber));

            BibleChanged = _bibleService.CurrentBibleChangeEvents.Select(_ => Unit.Default);
            // Only `Installed` events for the current Bible's publication key count; `== true`
            // treats a null publication card as no match.
            var installedItemChanged = _libraryInstallationService.InstallationStatusUpdates
                .Where(e =>
                    e.Status == InstallationStatus.Installed &&
                    e.PublicationCard?.PublicationKey.Equals(_bible.PublicationKey) == true)
                .Select(_ => Unit.Default);
            // Per event: fetch the current Bible, look up the same book number using that Bible's
            // citation info and language id, mark the view model loadable and reload.
            // `Select(async ...)` yields a task per event that `Subscribe` does not await.
            BibleChanged.Merge(installedItemChanged)
                .Select(async _ =>
                {
                    _bible = await _bibleService.GetCurrentBibleAsync();
                    _bibleBook = _mepsUnit.GetBibleBook(
                        (int) _bibleBook.Info.BookNumber, _bible.BibleInfoForCitations,
                        _mepsUnit.GetLanguage(_bible.PublicationKey.MepsLanguage).Id);
                    CanLoad = true;
                    await TryLoadingAsync();
                })
                .Subscribe()
                .DisposeWith(Disposables);
            // Emits each time `HasLoaded` becomes true, reporting whether any child item is in the
            // `UpdateAvailable` state.
            HasPendingUpdate = this.WhenAnyValue(vm => vm.HasLoaded)
                .Where(loaded => loaded)
                .Select(_ => ChildViewModels.Any(item => item.VisualState == LibraryItemVisualState.UpdateAvailable));

            // These values come from the constructor's book and are not recomputed when
            // `_bibleBook` is replaced.
            BookNumber = (int) _bibleBook.Info.BookNumber;
            ChapterCount = _bibleBook.Chapters.Count();
            EmptyStateLabel = Strings.AppResources.message_no_verses_available;

            DownloadAllCommand =
                ReactiveCommand.CreateFromTask(LoadDownloadAllMenuAsync);

            SelectLanguageCommand = ReactiveCommand.Create(
                () => languageSelectorGenerator.CreateBibleBookLanguageSelector(_bible.PublicationKey,
                    (int) _bibleBook.Info.BookNumber));
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string EmptyStateLabel { get; }

        public int BookNumber { get; }

        public int ChapterCount { get; }

        public IObservable<bool> HasPendingUpdate { get; private set; }

        public ReactiveCommand<Unit, ISimpleOptionMenuViewModel> DownloadAllCommand { get; }

        public ReactiveCommand<Unit, IBibleLanguageSelectorViewModel> SelectLanguageCommand { get; }

        public IObservable<Unit> BibleChanged { get; }

        public ReactiveCommand<Unit, IShareLinkViewModel> ShareLink { get; }

        /// <summary>
        /// Returns null, so no menu is shown, when the guard sent the user to settings or the
        /// remote query found nothing.
        /// </summary>
        private async Task<ISimpleOptionMenuViewModel> LoadDownloadAllMenuAsync()
        {
            var guard = _guards.CreateDownloadSettingsOptionGuard(this);
            var remoteMedia =
                await _pubMedia.Query(_bible.PublicationKey, _bibleBook.Info.BookNumber, this, guard.Guard);
            var remoteMediaList = remoteMedia.ToList();

            // Waits for the guard's first report of whether the settings page was opened during
            // the query.
            var navigateToSettings = await guard.NavigatedToSettings.FirstAsync();
            if (navigateToSettings)
                return null;

            if (!remoteMediaList.Any())
                return null;

            // Installed video cards for this publication are narrowed to this book; their keys
            // decide which tracks are skipped.
            var installedItems = await _mediaCollection.GetMediaCardsAsync<IVideoCard>(_bible.PublicationKey);
            var installedItemKeys = installedItems
                .Where(mediaCard => mediaCard.MediaKey.BookNumber == (int) _bibleBook.Info.BookNumber)
                .Select(mediaCard => mediaCard.MediaKey)
                .ToList();

            var menuLabel = Strings.AppResources.action_download_all;
            // Remote files are grouped by label, one menu option per resolution. Example: a group
            // with tracks 1, 2, 3 sized 10, 20 and 30 MB, with track 2 installed, gives a total of
            // 40 MB in the option's text.
            var options = remoteMediaList.Select(MediaFileEx.ToVideoMetadata).GroupBy(meta => meta.Label).Select(
                resolutionGroup =>
                {
                    var totalSize = resolutionGroup
                        .Where(meta => installedItemKeys.All(item => item.Track != meta.Track))
                        .Sum(meta => meta.FileSize);
                    var resolutionTitle = resolutionGroup.First().Label;
                    return MenuOptionViewModel.WithAsyncAction(
                        Strings.AppResources.action_download + " " + resolutionTitle +
                        $" ({FileSize.GetLabel(totalSize)})", async () =>
                        {
                            // Reads the latest replayed multimedia list when the option is chosen,
                            // then keeps entries whose track matches no installed key; nothing
                            // happens if all are installed.
                            var multimedia = await _multimedia.FirstAsync();
                            var multimediaToDownload = multimedia
                                .Where(mm =>
                                    installedItemKeys.All(item =>
                                        item.Track != (int?) mm.Track));
                            if (multimediaToDownload.Any())
                            {
                                try
                                {
                                    var result = await DownloadAllAsync((ulong) totalSize, resolutionGroup,
                                        multimediaToDownload, guard.Guard, _libraryInstallationService, _fileStorage, _preferences);
                                    // On an enqueue error, all downloads are cancelled; a
                                    // not-connected error shows the no-internet dialog, and any
                                    // other error throws so the general catch shows the
                                    // installation-failed dialog.
                                    if (result.Error != null)
                                    {
                                        await _libraryInstallationService.TryCancelAllDownloadsAsync();
                                        if (result.Error.NotConnected == true)
                                            await Inform.Handle(InformDialog.NoInternet);
                                        else
                                            throw new Exception();
                                    }
                                }
                                catch (InsufficientDiskSpaceException)
                                {
                                    // Raised by `DownloadAllAsync` before any download is
                                    // enqueued.
                                    await Inform.Handle(InformDialog.InstallationFailedInsufficientSpace);
                                }
                                catch
                                {
                                    await Inform.Handle(InformDialog.InstallationFailed);
                                }
                            }
                        });
                });
            // Options are materialised into an array; each option's action is what runs the
            // download.
            return SimpleOptionMenuViewModel.Create(menuLabel, options.ToArray());
        }

        /// <summary>
        /// Checks free space against the not-yet-installed total, then enqueues one installation
        /// per metadata entry inside the guard. Returns the last enqueue result, or null when
        /// nothing was enqueued.
        /// </summary>
        private async Task<IHttpRequestResult<InstallationRequest>> DownloadAllAsync(
            ulong totalFileSize,
            IEnumerable<VideoMetadata> metadata,
            IEnumerable<Multimedia> multimedia,
            IConditionalExecutor guard,
            ILibraryInstallationService installer,
            IFileStorage fileStorage,
            IPreferences preferences)
        {
            // Uses the first value of the preferred Documents storage location as the folder whose
            // free space is checked.
            var documentsFolder =
                await fileStorage.GetPreferredStorageLocation(FileStorageLibrary.Documents, preferences)
                    .FirstAsync();
            var freeBytesAsync = await fileStorage.CheckAvailableSpace(documentsFolder);
            // `totalFileSize` covers only tracks that are not installed, so existing files do not
            // count against free space.
            if (freeBytesAsync < totalFileSize)
            {
                throw new InsufficientDiskSpaceException();
            }

            var guardedResult = await guard.GetResultOrDefaultAsync(async () =>
            {
                IHttpRequestResult<InstallationRequest> result = null;
                var userCanceledAll = false;
                // Any user cancel-all sets the flag, which is checked before each enqueue so the
                // loop stops at the next entry.
                var subscription = installer.UserCanceledAll.Subscribe(_ => userCanceledAll = true);
                // Multimedia is keyed by its track number; `ToDictionary` throws if two entries
                // share a track.
                var multimediaByTrack = multimedia.ToDictionary(mm => mm.Track.Value.Value);
                foreach (var m in metadata)
                {
                    if (userCanceledAll)
                        break;
                    // Each metadata entry is tagged with its media source before it is queued.
                    m.Source = MediaSource.JwPubMedia;
                    // Metadata whose track has no matching multimedia entry is skipped without
                    // enqueuing.
                    if (multimediaByTrack.TryGetValue(m.Track, out var mm))
                    {
                        // The track number is used as the chapter number to find the chapter
                        // location for the media key; a track with no such chapter makes the
                        // indexer throw.
                        result = await installer.EnqueueInstallationAsync(
                            new InstallationRequest(MediaKeys.ToMediaKey(mm, _chapterLocationsLookup.Value[m.Track]).ToString(), m));
                        // Enqueuing stops at the first null or failed result, which then becomes
                        // the method's return value.
                        if (result == null || result.Error != null)
                            break;
                    }
                }
                // The cancel subscription is disposed before the last result is returned.
                subscription.Dispose();
                return result;
            });
            return guardedResult;
        }
    }
}
