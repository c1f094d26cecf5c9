/*
 * Builds, for one playlist item, a list-row view model plus a player item that is loaded only when
 * playback is requested, picking the source by where the playlist's location map files the item.
 * CreateItemViewModelInfoAsync checks the map in a fixed order (independent file URI, mediator
 * location, Bible chapter with a publication, then document) and hands off to one builder per
 * kind; an item matched by none yields null. Each builder returns the row view model at once and
 * defers the player item to a factory. The factory prefers a downloaded media card and otherwise
 * streams files found by the pub-media query, behind offline and cellular prompts. Every player
 * item gets an add-to-playlist callback wrapped by CreateAddToPlaylistCallback, and the user data
 * folder is fetched once and replayed to every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using PlaylistEx = Bradano.RenreRix.App.Services.Playlists.PlaylistEx;
using MediaKey = Bradano.RenreRix.Meps.JWMedia.MediaKey;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;
using MajorMediaType = Bradano.Meps.Jwpub.Entity.MajorMediaType;
using IConnectivity = Xamarin.Essentials.Interfaces.IConnectivity;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <summary>
    /// Apart from the injected services, the only state is the replayed user data folder, so
    /// nothing learned while loading one item is stored for the next.
    /// </summary>
    public sealed class PlaylistItemInfoLoader : IPlaylistItemInfoLoader
    {
        private readonly IPlaylistItemAdder _playlistItemAdder;
        private readonly IPlaylistItemRemediator _remediator;
        private readonly IMediaMarkerViewModelGenerator _markerGenerator;
        private readonly IMepsUnit _mepsUnit;
        private readonly IConnectivity _connectivity;
        private readonly ISettings _settings;
        private readonly IPlayerViewModelGenerator _playerGenerator;
        private readonly IPlaylistViewModelGenerator _playlistGenerator;
        private readonly IMediaCollection _mediaCollection;
        private readonly IPublicationCollection _publicationCollection;
        private readonly IPubMediaLibraryQueries _pubMedia;
        private readonly ICatalogClient _catalogClient;
        private readonly IRenviniaMediator _mediator;
        /// <summary>
        /// Replay(bufferSize: 1) caches the single folder value. Rx keeps the first connection
        /// while it is not disposed, so the repeated Connect calls in CreateItemViewModelInfoAsync
        /// reuse it and GetFolder runs once; later FirstAsync calls get the cached folder.
        /// </summary>
        private readonly IConnectableObservable<IFolder> _userdataFolder;

        /// <summary>
        /// Each dependency is optional: a non-null argument is used as given, and a null one is
        /// resolved from the service locator.
        /// </summary>
        public PlaylistItemInfoLoader(
            IPlaylistItemAdder playlistItemAdder = null,
            IPlaylistItemRemediator remediator = null,
            IMediaMarkerViewModelGenerator markerGenerator = null,
            IMepsUnit mepsUnit = null,
            IPublicationCollection publicationCollection = null,
            IMediaCollection mediaCollection = null,
            IPubMediaLibraryQueries pubMediaClient = null,
            ICatalogClient catalogClient = null,
            IRenviniaMediator mediator = null,
            IConnectivity connectivity = null,
            ISettings settings = null,
            IPlayerViewModelGenerator playerGenerator = null,
            IPlaylistViewModelGenerator playlistGenerator = null,
            IFileStorage fileStorage = null)
        {
            _playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();
            _remediator = remediator ?? ServiceLocator.Current.GetInstance<IPlaylistItemRemediator>();
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
            _pubMedia = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaLibraryQueries>();
            _publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();

            _markerGenerator = markerGenerator
                               ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
            _mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
            _catalogClient = catalogClient ?? ServiceLocator.Current.GetInstance<ICatalogClient>();
            _mediator = mediator ?? ServiceLocator.Current.GetInstance<IRenviniaMediator>();
            _connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
            _settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            _playerGenerator = playerGenerator ?? ServiceLocator.Current.GetInstance<IPlayerViewModelGenerator>();
            _playlistGenerator = playlistGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistViewModelGenerator>();
            // fileStorage is needed only to build the folder observable below, so it is not kept
            // in a field.
            fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();

            // FromAsync defers GetFolder until the first Connect, so constructing the loader does
            // no file I/O.
            _userdataFolder = Observable
                .FromAsync(() => fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath))
                .Replay(bufferSize: 1);
        }

        /// <summary>
        /// Returns a Task for the installed and independent cases and awaits an Rx chain for the
        /// remote ones. The caller gets the PlaylistItemInfo, or null when the item is in no map
        /// that leads to a source.
        /// </summary>
        public async Task<PlaylistItemInfo> CreateItemViewModelInfoAsync(IPlaylist playlist, IPlaylistItem item)
        {
            // Connect must come before FirstAsync: an unconnected Replay never subscribes to
            // GetFolder, and the await below would never finish.
            _userdataFolder.Connect();
            var userdataFolder = await _userdataFolder.FirstAsync();
            // Only the first value of the location map is used, so later map changes do not affect
            // this call.
            var locationMap = await playlist.LocationMap.FirstAsync();

            // Used only by the Bible and document branches. When no entry's list contains the
            // item, FirstOrDefault yields the default pair, whose Key is null.
            PublicationLocation FindPublicationLocation() =>
                locationMap.ItemsByPublication
                           .FirstOrDefault(entry => entry.Value.Contains(item))
                           .Key;

            // An item listed in more than one map is resolved by the first match in this order:
            // independent, mediator, Bible, document.
            var independentUri = locationMap.ItemsByIndependentUri
                                            .FirstOrDefault(entry => entry.Value.Contains(item))
                                            .Key;
            // The independent case needs no awaits, because the file path is already known.
            if (independentUri != null) return GetIndependentPlaylistItemInfo(item, independentUri, userdataFolder);

            // Same lookup as above, over the mediator map.
            var mediatorLocation = locationMap.ItemsByMediatorLocation
                                              .FirstOrDefault(entry => entry.Value.Contains(item))
                                              .Key;

            // A non-null mediator location ends the search here, whether or not the mediator finds
            // a catalogued item.
            if (mediatorLocation != null) return await GetMediatorPlaylistItemInfo(item, mediatorLocation, userdataFolder);

            // Same lookup as above, over the Bible chapter map.
            var bibleLocation = locationMap.ItemsByBibleChapter
                                           .FirstOrDefault(entry => entry.Value.Contains(item))
                                           .Key;
            // A Bible chapter with no matching publication entry does not return here; it falls
            // through to the document lookup and, failing that, to null.
            if (bibleLocation != null)
            {
                var pubLocation = FindPublicationLocation();

                if (pubLocation != null)
                {
                    // An installed Bible is preferred. When it cannot be opened, the query syntax
                    // takes one catalog value and chains it into the remote builder through
                    // SelectMany. Because both steps take a single value, the await yields that
                    // one PlaylistItemInfo.
                    var bible = await _publicationCollection.OpenBibleAsync(pubLocation.ToPublicationKey());
                    if (bible != null) return GetInstalledBiblePlaylistItemInfo(playlist, item, bibleLocation, bible, userdataFolder);
                    return await (from catalog in _catalogClient.CurrentCatalog.Take(1)
                                  from info in GetRemoteBiblePlaylistItemInfo(playlist, item, pubLocation, bibleLocation, catalog, userdataFolder)
                                  select info);
                }
            }

            // Same lookup as above, over the document map.
            var documentLocation = locationMap.ItemsByDocument
                                              .FirstOrDefault(entry => entry.Value.Contains(item))
                                              .Key;
            if (documentLocation != null)
            {
                IPublication publication;
                // Several installed publications may contain the document. Only cards in the
                // document's own language qualify, and the first of those is used; an empty result
                // gives null.
                var pubCard = (await _publicationCollection.GetPublicationCardsContainingDocumentAsync((int)documentLocation.MepsDocumentId))
                              .FirstOrDefault(pub => pub.PublicationKey.MepsLanguage == (long)documentLocation.MepsLanguage);
                // The assignment inside the condition opens the publication only when a card was
                // found. A card whose publication opens as null also drops to the streaming path
                // below.
                if (pubCard != null &&
                    (publication = await _publicationCollection.OpenPublicationAsync(pubCard.PublicationKey)) != null)
                {
                    return GetDocumentPlaylistItemInfoFromInstalledPub(playlist, item, FindPublicationLocation(), documentLocation, publication, userdataFolder);
                }
                    
                // FindPublicationLocation can be null here. The pub-media builder handles that by
                // treating the publication as uncatalogued.
                return await (from catalog in _catalogClient.CurrentCatalog.Take(1)
                    from info in GetDocumentPlaylistItemInfoFromPubMedia(playlist, item, FindPublicationLocation(), documentLocation, catalog, userdataFolder)
                    select info);
            }

            // Reached when no map holds the item, or when a Bible chapter has neither a
            // publication entry nor a document entry.
            return null;
        }

        /// <summary>
        /// Builds the row and player item for a media file stored outside the catalog, addressed by
        /// its file URI.
        /// </summary>
        private PlaylistItemInfo GetIndependentPlaylistItemInfo(IPlaylistItem item, Uri uri, IFolder userdataFolder)
        {
            // FileInfo.Length throws FileNotFoundException when the local file is missing, so a
            // deleted file gets no size label.
            var fileInfo = new FileInfo(uri.LocalPath);
            var sizeLabel = fileInfo.Exists ? FileSize.GetLabel(fileInfo.Length) : null;
            // A null sizeLabel, from a missing file, is passed through as is.
            var playlistItemViewModel = _playlistGenerator.FromUncatalogedMedia(item, userdataFolder, sizeLabel);
            // The player factory returns a completed task, because everything it needs (URI,
            // title, duration) is already at hand.
            return new PlaylistItemInfo(
                playlistItemViewModel,
                new PlaylistPlayerItemViewModel(playlistItemViewModel, () =>
                    Task.FromResult<ISelectablePlayerItem>(new SelectablePlayerItem(
                        _playerGenerator.CreateForIndependentMedia(
                            item.MediaType,
                            uri,
                            playlistItemViewModel.Title,
                            playlistItemViewModel.Duration),
                        async (newPlaylist, position) =>
                        {
                            // The add callback looks the file up by file name alone in the user
                            // data folder, ignoring the URI's directory. If no file of that name
                            // exists, nothing is added and no error is raised.
                            var file = await userdataFolder.GetFile(Path.GetFileName(uri.LocalPath));
                            if (file != null)
                            {
                                await _playlistItemAdder.AddIndependentItemAsync(newPlaylist, file, playlistItemViewModel.Title, position);
                            }
                        }))),
                item);
        }

        /// <summary>
        /// Handles items addressed through the mediator. A catalogued mediator item gives a richer
        /// view model and streams by item; otherwise the location and the item's media type drive
        /// both the local lookup and the streaming query.
        /// </summary>
        private async Task<PlaylistItemInfo> GetMediatorPlaylistItemInfo(IPlaylistItem item, MediatorLocation mediatorLocation, IFolder userdataFolder)
        {
            if (mediatorLocation.MepsLanguage.HasValue)
            {
                _mepsUnit.GetLanguage((int)mediatorLocation.MepsLanguage.Value);
            }

            // A null result is not an error; it selects the uncatalogued branch further down.
            var mediatorItem = await _mediator.FindMediaItem(mediatorLocation);

            // Returns null when no downloaded media card matches the key, which tells both
            // factories below to try streaming. It passes an empty marker list, so the add
            // callback never changes any selection for local mediator media.
            async Task<SelectablePlayerItem> LoadLocalMediaAsync(MediaKey mediaKey, IPlaylistItemViewModel viewModel)
            {
                var mediaCard = await _mediaCollection.GetMediaCardAsync(mediaKey);
                return mediaCard != null
                    ? new SelectablePlayerItem(
                        _playerGenerator.CreateForLocalMedia(
                            mediaCard,
                            viewModel.Title,
                            viewModel.Duration),
                        CreateAddToPlaylistCallback(
                            Enumerable.Empty<IMediaMarkerViewModel>(),
                            item.IsClipped(),
                            async (playlist, position) =>
                            {
                                await _playlistItemAdder.AddLocalMediatorPlaylistItemAsync(playlist, mediaCard, position);
                            }))
                    : null;
            }

            // Catalogued case: the row view model comes from the mediator item, and its media key
            // is derived with the MEPS unit.
            if (mediatorItem != null)
            {
                var playlistItemViewModel = _playlistGenerator.FromMediatorVideo(item, mediatorItem, userdataFolder);
                return new PlaylistItemInfo(
                    playlistItemViewModel,
                    new PlaylistPlayerItemViewModel(playlistItemViewModel, async () =>
                    {
                        // A local download wins over streaming, so no network query or prompt
                        // happens when the media is already on the device.
                        var localItem = await LoadLocalMediaAsync(mediatorItem.ToMediaKey(_mepsUnit), playlistItemViewModel);
                        if (localItem != null)
                        {
                            return localItem;
                        }

                        // The prompt executor can ask the user to allow offline-gated or cellular
                        // streaming. When no files come back, the factory returns null rather than
                        // an empty player item.
                        var files = await _pubMedia.Query(mediatorItem, playlistItemViewModel, CreateStreamingPromptExecutor(playlistItemViewModel));
                        if (!files.Any())
                        {
                            return null;
                        }

                        // Markers are built once and captured by both the player (through the
                        // lambda) and the add callback. The selection a user makes in the player
                        // is therefore what the callback later reads.
                        var markers = _markerGenerator.GetMediaMarkerViewModels(files);
                        return new SelectablePlayerItem(
                            _playerGenerator.CreateForStreamingMedia(
                                files,
                                mediatorItem,
                                playlistItemViewModel.Title,
                                () => markers,
                                playlistItemViewModel.Duration),
                            CreateAddToPlaylistCallback(
                                markers,
                                item.IsClipped(),
                                async (playlist, position) =>
                                {
                                    await _playlistItemAdder.AddStreamingMediatorPlaylistItemAsync(
                                        playlist,
                                        mediatorItem,
                                        position);
                                }));
                    }),
                    item);
            }

            // Uncatalogued mediator media has no known file, so no size label is given.
            var playlistItemVm = _playlistGenerator.FromUncatalogedMedia(item, userdataFolder, null);

            return new PlaylistItemInfo(
                playlistItemVm,
                new PlaylistPlayerItemViewModel(playlistItemVm, async () =>
                {
                    // Without a mediator item, the local key is built from the location and the
                    // item's own media type, converted to the app's media type.
                    var localItem = await LoadLocalMediaAsync(mediatorLocation.ToMediaKeyBuilder(item.MediaType.ToAppType()), playlistItemVm);
                    if (localItem != null)
                    {
                        return localItem;
                    }

                    var files = await _pubMedia.Query(mediatorLocation, item.MediaType.ToAppType(), playlistItemVm, CreateStreamingPromptExecutor(playlistItemVm));
                    if (!files.Any())
                    {
                        return null;
                    }

                    var markers = _markerGenerator.GetMediaMarkerViewModels(files);
                    return new SelectablePlayerItem(
                        _playerGenerator.CreateForStreamingMedia(
                            files,
                            mediatorLocation,
                            playlistItemVm.Title,
                            () => markers,
                            playlistItemVm.Duration),
                        CreateAddToPlaylistCallback(
                            markers,
                            item.IsClipped(),
                            async (playlist, position) =>
                            {
                                // Stream options are taken from the current settings when the add
                                // runs, not when the player item was built.
                                await _playlistItemAdder.AddStreamingMediatorPlaylistItemAsync(
                                    playlist,
                                    mediatorLocation,
                                    item.MediaType,
                                    playlistItemVm.Title,
                                    files.ToStreamOptions(_settings),
                                    position);
                            }));
                }),
                item);
        }

        /// <summary>
        /// Builds a Bible chapter item when the Bible is not installed. The book and chapter come
        /// from MEPS unit data, and the row view model comes from a single catalog lookup.
        /// </summary>
        private IObservable<PlaylistItemInfo> GetRemoteBiblePlaylistItemInfo(
            IPlaylist playlist,
            IPlaylistItem item,
            PublicationLocation pubLocation,
            BibleChapterLocation bibleLocation,
            ICatalog catalog,
            IFolder userdataFolder)
        {
            // Chapter structure is always taken from the Bible info named "NWTR". First throws if
            // the MEPS unit lists no info with that name.
            var bible = _mepsUnit.GetBibleInfos().First(info => info.Name == "NWTR");
            // The MEPS language number from the publication location is mapped to a language id
            // that is used for both the book names and the streaming query.
            var language = _mepsUnit.GetLanguage((int)pubLocation.MepsLanguage).Id;
            var book = _mepsUnit.GetBibleBook((int)bibleLocation.BookNumber, bible, language);
            // The stored chapter must exist in the book; First throws when it does not.
            var mepsUnitChapterLocation = book.Chapters.First(x => x.ChapterNumber == bibleLocation.Chapter);

            // Takes one catalog result. A non-null publication gives the remote chapter view model
            // and null gives the unknown-Bible one. The view model is also passed as the dialog
            // interactions, so it has to implement IDialogInteractionViewModel, the same cast
            // CreateStreamingPromptExecutor makes.
            return catalog
                   .FindPublication(pubLocation.ToPublicationKey(), PublicationType.FromValue(1))
                   .Take(1)
                   .Select(cataloged =>
                           cataloged is {}
                               ? _playlistGenerator.FromRemoteBibleChapter(
                                   item,
                                   cataloged,
                                   book.Names,
                                   mepsUnitChapterLocation.ChapterNumber,
                                   userdataFolder)
                               : _playlistGenerator.FromUnknownBible(
                                   item,
                                   book.Names,
                                   mepsUnitChapterLocation.ChapterNumber,
                                   userdataFolder))
                   .Select(viewModel =>
                               new PlaylistItemInfo(viewModel,
                                   new PlaylistPlayerItemViewModel(viewModel,
                                       () => LoadRemoteBiblePlayerItem(
                                           playlist,
                                           item,
                                           viewModel,
                                           mepsUnitChapterLocation,
                                           language,
                                           interactions: viewModel
                                       )),
                                   item));
        }

        /// <summary>
        /// Builds a Bible chapter item from an installed Bible, showing either a verse clip or the
        /// whole chapter.
        /// </summary>
        private PlaylistItemInfo GetInstalledBiblePlaylistItemInfo(IPlaylist playlist, IPlaylistItem item, BibleChapterLocation bibleLocation, IBible bible, IFolder userdataFolder)
        {
            // The language and book come from the Bible's own publication key and its citation
            // info, not from the playlist location.
            var language = _mepsUnit.GetLanguage(bible.PublicationKey.MepsLanguage);
            var book = _mepsUnit.GetBibleBook((int)bibleLocation.BookNumber, bible.BibleInfoForCitations, language.Id);
            var chapterLocation = book.Chapters.First(x => x.ChapterNumber == bibleLocation.Chapter);

            IPlaylistItemViewModel playlistItemViewModel;

            // A clip view model is used only when the item has verse markers and does not need
            // remediation. An item awaiting remediation is shown as a whole chapter until its
            // markers are repaired at load time.
            if (item.VerseMarkers.Any() && !_remediator.NeedsRemediation(item))
            {
                // Sorting makes the first and last ids the clip's bounds. For example, verse ids
                // 9, 3 and 5 become 3, 5, 9, and the citation covers 3 to 9.
                var verses = item.VerseMarkers.Select(marker => marker.VerseId).OrderBy(verse => verse).ToList();
                var chapterCitations = _mepsUnit.GetBibleChapterCitations(
                    bible.BibleInfoForCitations,
                    language.Id,
                    (int)verses.First(),
                    (int)verses.Last());

                // Only the first chapter citation of that span labels the clip.
                playlistItemViewModel = _playlistGenerator.FromBibleChapterClip(
                    item,
                    bible.PublicationCard,
                    chapterCitations.First(),
                    _mepsUnit.GetBibleCluesInfo(bible.BibleInfoForCitations, language.Id),
                    userdataFolder);
            }
            else
            {
                playlistItemViewModel = _playlistGenerator.FromWholeBibleChapter(
                    item,
                    bible.PublicationCard,
                    book.Names,
                    chapterLocation.ChapterNumber,
                    userdataFolder);
            }

            // The same view model is passed twice: once as the view model and once as the
            // interactions used for streaming prompts.
            return new PlaylistItemInfo(
                playlistItemViewModel,
                new PlaylistPlayerItemViewModel(playlistItemViewModel,
                    () => LoadInstalledBiblePlayerItem(
                        playlist,
                        item,
                        bible,
                        book,
                        chapterLocation,
                        language.Id,
                        playlistItemViewModel,
                        playlistItemViewModel
                        ))
                , item);
        }

        /// <summary>
        /// Builds an item for a document from an installed publication. The player factory repairs
        /// the item if needed, narrows the document's paragraph markers to the item's ranges, and
        /// then plays a local video or streams.
        /// </summary>
        private PlaylistItemInfo GetDocumentPlaylistItemInfoFromInstalledPub(IPlaylist playlist, IPlaylistItem item, PublicationLocation pubLocation, DocumentLocation docLocation, IPublication publication, IFolder userdataFolder)
        {
            var document = publication.FindDocumentById((int)docLocation.MepsDocumentId);
            // Only the video multimedia of the document is fetched. Its Track builds the local key
            // and it is also what the streaming query searches for.
            var multimedia = publication.FindMultimediaForDocument(document, MajorMediaType.Video);

            // An item with no paragraph markers stands for the whole document; this choice affects
            // both the view model and how the add callback adds it.
            var isWholeDocument = !item.ParagraphMarkers.Any();

            var playlistItemViewModel = isWholeDocument
                ? _playlistGenerator.FromWholeDocument(item, publication, document, userdataFolder)
                : _playlistGenerator.FromDocumentClip(item, publication, document.MepsDocumentId, userdataFolder);

            return new PlaylistItemInfo(
                playlistItemViewModel,
                new PlaylistPlayerItemViewModel(playlistItemViewModel, async () =>
                {
                    // Maps each paragraph marker view model to the playlist marker data built from
                    // it, so the player's selection can be related back to the ranges.
                    var paragraphMarkers = PlaylistEx
                        .CreatePlaylistItemMarkers(_markerGenerator.GetMediaMarkerViewModels(document, publication))
                        .ToDictionary(
                            entry => entry.Key.Marker,
                            entry => entry.Value);

                    // item is a captured parameter, so the remediated item replaces it for the
                    // rest of this load and for any later run of this factory. The
                    // PlaylistItemInfo built below keeps the item it was created with.
                    item = _remediator.NeedsRemediation(item)
                        ? await _remediator.RemediateAsync(playlist, item, publication)
                        : item;

                    // Groups the item's ranges by document id into (start paragraph, relative
                    // index) pairs. For example, ranges (doc 7, 2, 0) and (doc 7, 4, 1) give 7 →
                    // [(2,0), (4,1)].
                    var includedParagraphsByDocumentId = item.ParagraphMarkers
                                    .SelectMany(marker => marker.Ranges)
                                    .GroupBy(
                                        range => range.MepsDocumentId,
                                        range => (range.StartParagraphIndex, range.MarkerRelativeIndex))
                                    .ToDictionary(
                                        group => group.Key,
                                        group => group.ToList());
                        
                    // An item without ranges keeps every marker of the document.
                    if (includedParagraphsByDocumentId.Any())
                    {
                        // A marker survives when any of its ranges matches one of the item's pairs
                        // exactly in the same document. With 7 → [(2,0)], a marker ranging (7, 2,
                        // 0) stays and one ranging (7, 3, 0) is dropped.
                        paragraphMarkers = paragraphMarkers
                            .Where(entry => entry.Value.Ranges.Any(range =>
                            {
                                if (includedParagraphsByDocumentId.TryGetValue(range.MepsDocumentId, out var paragraphs))
                                {
                                    return paragraphs
                                           .Select(paragraph => (paragraph.StartParagraphIndex, paragraph.MarkerRelativeIndex))
                                           .Contains((range.StartParagraphIndex, range.MarkerRelativeIndex));
                                }

                                return false;
                            }))
                            .ToDictionary(entry => entry.Key, entry => entry.Value);
                    }
                        
                    var markers = paragraphMarkers.Select(entry => entry.Key).ToList();

                    // A null publication location gives a null key symbol and issue tag 0. A video
                    // with no track number gets track -1.
                    var mediaKey = new MediaKey.Builder
                    {
                        KeySymbol = pubLocation?.KeySymbol,
                        MepsLanguage = (int)docLocation.MepsLanguage,
                        IssueTagNumber = (int)(pubLocation?.IssueTagNumber ?? 0),
                        MepsDocumentId = (int)document.MepsDocumentId,
                        Track = (int?)multimedia.Track ?? -1,
                        MediaType = MediaType.Video
                    };

                    // A downloaded video is looked up first, and the streaming query runs only
                    // when none is found.
                    var video = await _mediaCollection.GetMediaCardAsync(mediaKey);

                    if (video != null)
                    {
                        return new SelectablePlayerItem(
                            _playerGenerator.CreateForLocalMedia(video, () => markers, Observable.Defer(() => Observable.Return(publication.GetTocDocumentImagePath(document.MepsDocumentId))), playlistItemViewModel.Title, playlistItemViewModel.Duration),
                            CreateAddToPlaylistCallback(markers, item.IsClipped(), async (newPlaylist, position) =>
                            {
                                // The check runs inside the wrapped callback, after
                                // CreateAddToPlaylistCallback may already have selected every
                                // marker of a clipped item. Only an unclipped whole-document item
                                // with nothing selected is added as one plain document item.
                                if (NoParagraphsSelected() && isWholeDocument)
                                {
                                    await AddItem(newPlaylist);
                                }
                                else
                                {
                                    await _playlistItemAdder.AddInstalledDocumentPlaylistItemsAsync(
                                        newPlaylist,
                                        pubLocation,
                                        docLocation,
                                        item.MediaType,
                                        publication.BibleInfoForCitations,
                                        paragraphMarkers,
                                        document.Title,
                                        video,
                                        position);
                                }
                            }));
                    }

                    // Streaming fallback, which searches for the same video multimedia as the
                    // local key.
                    var files = await _pubMedia.Query(multimedia, playlistItemViewModel, CreateStreamingPromptExecutor(playlistItemViewModel));
                    if (!files.Any())
                    {
                        return null;
                    }

                    return new SelectablePlayerItem(
                        _playerGenerator.CreateForStreamingMedia(files, publication, document, playlistItemViewModel.Title, () => markers, playlistItemViewModel.Duration),
                        CreateAddToPlaylistCallback(markers, item.IsClipped(),
                            async (newPlaylist, position) =>
                            {
                                if (NoParagraphsSelected() && isWholeDocument)
                                {
                                    await AddItem(newPlaylist);
                                }
                                else
                                {
                                    await _playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
                                        newPlaylist,
                                        pubLocation,
                                        docLocation,
                                        item.MediaType,
                                        publication.BibleInfoForCitations,
                                        paragraphMarkers,
                                        document.Title,
                                        files.ToStreamOptions(_settings),
                                        position);
                                }
                            }));

                    // Adds the document as one item with no paragraph markers, keeping the item's
                    // title and base duration.
                    Task AddItem(IPlaylist newPlaylist)
                    {
                        return _playlistItemAdder.AddDocumentPlaylistItemAsync(
                            newPlaylist,
                            pubLocation,
                            docLocation,
                            Enumerable.Empty<PlaylistItemParagraphMarker>(),
                            item.MediaType,
                            playlistItemViewModel.Title,
                            item.BaseDuration);
                    }

                    // Reads Selected at call time, so it reflects whatever the user picked in the
                    // player.
                    bool NoParagraphsSelected() => !paragraphMarkers.Keys.Any(marker => marker.Selected);
                }),
                item);
        }

        /// <summary>
        /// Builds a document item when no installed publication holds it. A null publication
        /// location becomes Observable.Return(null), so the chain still emits one value and takes
        /// the uncatalogued view model.
        /// </summary>
        private IObservable<PlaylistItemInfo> GetDocumentPlaylistItemInfoFromPubMedia(IPlaylist playlist, IPlaylistItem item, PublicationLocation pubLocation, DocumentLocation docLocation, ICatalog catalog, IFolder userdataFolder) =>
             (pubLocation != null
                 ? catalog.FindPublication(pubLocation)
                 : Observable.Return<ICatalogPublication>(null))
             .Take(1)
             .Select(pub =>
                 pub is {}
                     ? _playlistGenerator.FromRemotePublicationDocument(item, pub, userdataFolder)
                     : _playlistGenerator.FromUncatalogedMedia(item, userdataFolder))
             .Select(playlistItemViewModel => new PlaylistItemInfo(
                 playlistItemViewModel,
                 new PlaylistPlayerItemViewModel(playlistItemViewModel, async () =>
                 {
                     // The publication key is optional; the query runs on the document location
                     // alone when it is null.
                     var files = await _pubMedia.Query(docLocation, pubLocation?.ToPublicationKey(), playlistItemViewModel, CreateStreamingPromptExecutor(playlistItemViewModel));

                     // No files means no player item; returning null here avoids calling First on
                     // an empty result below.
                     if (!files.Any()) return null;

                     // The title saved with the added item comes from the first streamed file, not
                     // from the view model.
                     var title = files.First().Title;

                     if (_remediator.NeedsRemediation(item))
                     {
                         // Remediation here works from the streamed files. Because of
                         // ConfigureAwait(false), the rest of the factory may resume on a pool
                         // thread.
                         item = await _remediator.RemediateAsync(playlist, item, files).ConfigureAwait(false);
                     }

                     // The paragraph markers are computed after remediation so that they reflect
                     // the repaired item.
                     var paragraphMarkers = _markerGenerator.GetParagraphMarkers(files, item, docLocation);

                     var markerGroups = paragraphMarkers.Select(paragraphMarker => paragraphMarker.Key).ToList();

                     return new SelectablePlayerItem(
                         _playerGenerator.CreateForStreamingMedia(files, pubLocation, docLocation, playlistItemViewModel.Title, () => markerGroups, playlistItemViewModel.Duration),
                         CreateAddToPlaylistCallback(markerGroups, item.IsClipped(), async (newPlaylist, position) =>
                         {
                             // With no opened publication, the first Bible info listed by the MEPS
                             // unit is passed for citations.
                             await _playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
                                 newPlaylist,
                                 pubLocation,
                                 docLocation,
                                 item.MediaType,
                                 _mepsUnit.GetBibleInfos().First(),
                                 paragraphMarkers,
                                 title,
                                 files.ToStreamOptions(_settings),
                                 position);
                         }));
                 }),
                 item));


        /// <summary>
        /// Streams a Bible chapter that is not installed, repairing the item from the files and
        /// attaching verse markers for playback and for adding to another playlist.
        /// </summary>
        private async Task<ISelectablePlayerItem> LoadRemoteBiblePlayerItem(
            IPlaylist playlist,
            IPlaylistItem playlistItem,
            IPlaylistItemViewModel playlistItemViewModel,
            ChapterLocation mepsUnitChapter,
            LanguageId language,
            IDialogInteractionViewModel interactions)
        {
            // The language id is cast to its number for the query; the view model supplies the
            // prompt dialogs.
            var files = await _pubMedia.Query(mepsUnitChapter, (int)language, interactions, CreateStreamingPromptExecutor(playlistItemViewModel));

            if (!files.Any())
            {
                return null;
            }

            // Remediation has to wait for the files, because it repairs the item against them.
            if (_remediator.NeedsRemediation(playlistItem))
            {
                playlistItem = await _remediator.RemediateAsync(playlist, playlistItem, files);
            }

            // Verse markers are built against the possibly repaired item, so the clip reflects the
            // fixed verse ids.
            var verseMarkers = _markerGenerator.GetVerseMarkers(files, playlistItem);
            var markers = verseMarkers.Select(verseMarker => verseMarker.Marker);

            return new SelectablePlayerItem(
                _playerGenerator.CreateForStreamingMedia(files, mepsUnitChapter, language, playlistItemViewModel.Title, () => markers, playlistItemViewModel.Duration),
                CreateAddToPlaylistCallback(markers, playlistItem.IsClipped(), async (newPlaylist, position) =>
                {
                    await _playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(
                        newPlaylist,
                        language,
                        files.ToStreamOptions(_settings),
                        mepsUnitChapter,
                        verseMarkers,
                        position);
                }));
        }

        /// <summary>
        /// Plays a chapter of an installed Bible, preferring a downloaded video and otherwise
        /// streaming. The markers are clipped to the item's verse span in both cases.
        /// </summary>
        private async Task<ISelectablePlayerItem> LoadInstalledBiblePlayerItem(
            IPlaylist playlist,
            IPlaylistItem playlistItem,
            IBible bible,
            BibleBook book,
            ChapterLocation chapterLocation,
            LanguageId language,
            IPlaylistItemViewModel playlistItemViewModel,
            IDialogInteractionViewModel interactions)
        {
            // Remediation must come before ClipVerseMarkers, which reads the item's verse ids.
            if (_remediator.NeedsRemediation(playlistItem))
            {
                playlistItem = await _remediator.RemediateAsync(playlist, playlistItem, bible);
            }

            var verseMarkers = _markerGenerator.GetMediaMarkerViewModels(chapterLocation, bible);
            // Narrows the chapter's verse markers to the item's span; an item with no verse ids
            // keeps them all.
            verseMarkers = ClipVerseMarkers(playlistItem, verseMarkers);

            // The local video key uses the fixed key symbol "nwt" with the book number, and the
            // chapter number as the track.
            var mediaKey = new MediaKey.Builder
            {
                KeySymbol = "nwt",
                MepsLanguage = (int)language,
                BookNumber = (int)chapterLocation.BookNumber,
                Track = (int)chapterLocation.ChapterNumber,
                MediaType = MediaType.Video
            };

            var markers = verseMarkers.Select(verseMarker => verseMarker.Marker);
            // A downloaded video is looked up first; when none is found, the method streams below.
            var mediaCard = await _mediaCollection.GetMediaCardAsync(mediaKey);

            if (mediaCard != null)
            {
                return new SelectablePlayerItem(
                    _playerGenerator.CreateForLocalMedia(
                        mediaCard,
                        () => markers,
                        Observable.Defer(() => Observable.Return(bible.GetShareDialogImage())),
                        playlistItemViewModel.Title,
                        playlistItemViewModel.Duration),
                    CreateAddToPlaylistCallback(
                        markers,
                        playlistItem.IsClipped(),
                        async (newPlaylist, position) =>
                        {
                            // The chapter is found again by matching chapter numbers against the
                            // key's track, which is the same chapter number. FirstOrDefault gives
                            // null if the book lacks it.
                            await _playlistItemAdder.AddInstalledBiblePlaylistItemsAsync(
                                newPlaylist,
                                mediaCard,
                                bible.BibleInfoForCitations,
                                book.Chapters.FirstOrDefault(
                                    chapter => chapter.ChapterNumber == mediaKey.Track),
                                verseMarkers,
                                position);
                        }));
            }

            // Streaming fallback for the same chapter and language.
            var files = await _pubMedia.Query(chapterLocation, (int)language, interactions, CreateStreamingPromptExecutor(playlistItemViewModel));
            if (!files.Any())
            {
                return null;
            }

            return new SelectablePlayerItem(
                _playerGenerator.CreateForStreamingMedia(
                    files,
                    chapterLocation,
                    language,
                    playlistItemViewModel.Title,
                    () => markers,
                    playlistItemViewModel.Duration),
                CreateAddToPlaylistCallback(
                    markers,
                    playlistItem.IsClipped(),
                    async (newPlaylist, position) =>
                    {
                        await _playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(
                            newPlaylist,
                            language,
                            files.ToStreamOptions(_settings),
                            bible.BibleInfoForCitations,
                            chapterLocation,
                            verseMarkers,
                            position);
                    }));
        }

        /// <summary>
        /// Wraps an add callback. For a clipped item whose markers exist but none are selected,
        /// every marker is selected first, so the whole clip is added instead of an empty
        /// selection. For example, with three unselected markers and isClipped true, all three
        /// become selected; when isClipped is false, or any marker is already selected, nothing
        /// changes.
        /// </summary>
        private AddToPlaylistDelegate CreateAddToPlaylistCallback(
            IEnumerable<IMediaMarkerViewModel> markers,
            bool isClipped,
            AddToPlaylistDelegate onPlaylistSelected) =>
            (playlist, position) =>
            {
                // markers may be enumerated up to three times here, so a deferred sequence is
                // evaluated again on each pass.
                if (isClipped && markers.Any() && !markers.Any(marker => marker.Selected))
                {
                    foreach (var marker in markers)
                    {
                        marker.Selected = true;
                    }
                }

                onPlaylistSelected(playlist, position);
            };

        /// <summary>
        /// Keeps the verse markers between the item's lowest and highest verse ids, inclusive,
        /// including verses in between that were not listed. For ids 12, 4 and 7, verses 4 through
        /// 12 are kept.
        /// </summary>
        private IEnumerable<JwpubVerseMarkerViewModel> ClipVerseMarkers(
            IPlaylistItem item,
            IEnumerable<JwpubVerseMarkerViewModel> verseMarkers)
        {
            var ids = item.VerseMarkers.Select(marker => marker.VerseId).OrderBy(verse => verse).ToList();
            // No verse ids means the item is not clipped, so every marker is returned unchanged.
            if (!ids.Any()) return verseMarkers;
            var firstVerse = ids.First();
            var lastVerse = ids.Last();

            return verseMarkers
                .Where(verseMarker => verseMarker.VerseId >= firstVerse && verseMarker.VerseId <= lastVerse);
        }

        /// <summary>
        /// Builds the gate for streaming. The view model is cast to IDialogInteractionViewModel,
        /// which throws if it does not implement it.
        /// </summary>
        private IConditionalExecutor CreateStreamingPromptExecutor(
            IPlaylistItemViewModel playlistItemViewModel)
        {
            var interactions = (IDialogInteractionViewModel)playlistItemViewModel;
            // Each prompt is keyed by gate name and lets the user through only when the answer is
            // JustOnce. The offline-mode prompt is always registered.
            var prompts = new Dictionary<string, Func<Task<bool>>>
            {
                ["offline_mode_gate_locked"] = async () =>
                    await interactions.Prompt.Handle(PromptDialog.OfflineMode) == PromptOption.JustOnce
            };

            // The cellular prompt is added only if the device is on cellular when the executor is
            // created, not when streaming later starts.
            if (_connectivity.UsingCellular())
            {
                prompts["stream_over_cellular_gate_locked"] = async () =>
                    await interactions.Prompt.Handle(PromptDialog.StreamOverCellular) == PromptOption.JustOnce;
            }

            return ConditionalExecutor.CreateOverridable(
                default(IGatekeeperClient).GatekeeperAsync(),
                prompts);
        }
    }
}
