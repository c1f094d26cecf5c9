/*
 * Builds single-document player view models for a mediator item, a downloaded or streamed
 * publication document, and an installed or remote Bible chapter. Streaming paths first query
 * remote media files through a guard that can prompt when the offline or cellular gate is locked,
 * and they return a null player when nothing comes back. Each builder then resolves
 * IPlayerViewModelGenerator from the service locator, makes a player item with CreateForLocalMedia
 * or CreateForStreamingMedia, and passes it with a playlist-selector factory to
 * CreateSingleDocumentPlayer. That method loads the item, builds the
 * SingleDocumentPlayerViewModel, runs InitializeForPlayMode and then LoadAndFocus, in that order.
 * Markers are usually wrapped in Lazy so the player and the playlist adder share one computation.
 */
using System;
using Bradano.RenreRix.App.Navigation;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.Userdata;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        /// <summary>
        /// Both arguments are required. The streamed files come from the library query for this
        /// mediator item, and the player's markers are built from those same files, so no local
        /// publication is involved. The playlist option stores the item as a streaming mediator
        /// entry.
        /// </summary>
        public async Task<IPlayerViewModel> FromRemoteMediatorMedia(IMediaItem mediatorItem, IDialogInteractionViewModel interactions)
        {
            // A null argument throws ArgumentNullException here, before any query or prompt runs.
            mediatorItem = mediatorItem ?? throw new ArgumentNullException(nameof(mediatorItem));
            interactions = interactions ?? throw new ArgumentNullException(nameof(interactions));

            // A fresh guard is built for this call, so whether the cellular prompt is included
            // depends on the connection at this moment.
            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(
                mediatorItem,
                interactions,
                guard: CreateStreamOverCellularGuard(interactions)
            );

            // No streamable files means no player; callers get null rather than an exception.
            if (!remoteMediaFiles.Any()) return null;

            // Markers are read at most once and only when first needed, from the streamed files'
            // own markers.
            var markers = new Lazy<IEnumerable<IMediaMarkerViewModel>>(() =>
                _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(remoteMediaFiles)
                    .ToList()
            );

            // The generator is resolved from the locator instead of using this instance, so a
            // registered override of the creation methods takes effect.
            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // The playlist selector is made only when createPlaylist is invoked; the chosen
            // playlist and position are then passed with the mediator item to the adder, which
            // takes no markers.
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForStreamingMedia(
                    remoteMedia: remoteMediaFiles,
                    mediatorItem: mediatorItem,
                    videoTitle: mediatorItem.Title,
                    getMediaMarkers: () => markers.Value
                ),
                createPlaylist: () => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                    async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingMediatorPlaylistItemAsync(
                        playlist, mediatorItem, position)
                )
            );
        }

        /// <summary>
        /// Plays a document video that is already on the device. The thumbnail is the publication's
        /// image for the multimedia class number, read only on subscription. The playlist option
        /// reuses the streaming document selector with no remote files.
        /// </summary>
        public Task<IPlayerViewModel> CreateLocalDocumentPlayer(IPublication publication, IMediaCard mediaCard, Document document, Multimedia multimedia, Func<IEnumerable<JwpubParagraphMarkerViewModel>> createParagraphMarkers)
        {
            // Title is resolved once and shared by the player and the playlist item so both show
            // the same text.
            var title = publication.GetViewTitle(document.MepsDocumentId);

            // Wrapped in Lazy so the player's marker list and the playlist markers come from one
            // invocation of createParagraphMarkers.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(createParagraphMarkers);

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // The task is returned without await, so an exception from GetViewTitle or the locator
            // above is thrown to the caller directly instead of being carried by a task.
            return playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForLocalMedia(
                    mediaCard: mediaCard,
                    getMediaMarkers: () => markers.Value.Select(marker => marker.Marker),
                    thumbnail: Observable.Defer(() =>
                        publication.GetThumbnailImagePath(multimedia.ClassNumber).ToObservable()
                    ),
                    videoTitle: title
                ),
                createPlaylist: () => CreatePlaylistSelector(
                    title: title,
                    remoteMediaFiles: Enumerable.Empty<IMediaFile>(),
                    publication: publication,
                    multimedia: multimedia,
                    markers: () => markers.Value
                )
            );
        }

        /// <summary>
        /// Throws when the card's MEPS language is unknown, before any player work begins.
        /// </summary>
        private async Task<IPlayerViewModel> FromInstalledBibleAndChapterAsync(IMediaCard mediaCard, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, IBible bible)
        {
            // The null-conditional turns a null language from GetLanguage into a null Id, which
            // reaches the throw below rather than a NullReferenceException.
            var languageId = _serviceLocator.GetInstance<IMepsUnit>().GetLanguage(mediaCard.MediaKey.MepsLanguage)?.Id;
            if (languageId == null)
            {
                throw new Exception($"Unknown language: {mediaCard.MediaKey.MepsLanguage}");
            }

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // FindMultimediaForBibleChapter runs twice: for the label now, and for the thumbnail
            // only when the thumbnail observable is subscribed. The label is read without a null
            // check, so this path expects the chapter to have a multimedia entry.
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForLocalMedia(
                    mediaCard: mediaCard,
                    getMediaMarkers: () => verseMarkers.Select(markerViewModel => markerViewModel.Marker),
                    thumbnail: Observable.Defer(() =>
                        bible.GetThumbnailImagePath(bible.FindMultimediaForBibleChapter(chapterLocation).ClassNumber).ToObservable()
                    ),
                    videoTitle: bible.FindMultimediaForBibleChapter(chapterLocation).Label
                ),
                createPlaylist: () => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                    async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddInstalledBiblePlaylistItemsAsync(
                        playlist, mediaCard, bible.BibleInfoForCitations, chapterLocation, verseMarkers, position)
                )
            );
        }

        /// <summary>
        /// Streams an installed Bible's chapter when its video is not downloaded.
        /// </summary>
        private async Task<IPlayerViewModel> FromInstalledBibleStreamingChapter(IBible bible, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, IDialogInteractionViewModel interactions)
        {
            // Queried by chapter and the Bible's MEPS language, with a new guard that can prompt
            // before streaming.
            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(chapterLocation, bible.PublicationKey.MepsLanguage, interactions, CreateStreamOverCellularGuard(interactions));

            // Unlike the mediator path, a null result is handled too; both null and empty give a
            // null player.
            if (remoteMediaFiles == null || !remoteMediaFiles.Any()) return null;

            // Id is read without a null check, so this path requires the Bible's language to be
            // known to the MEPS unit. The value is what the playlist adder receives below.
            var languageId = _serviceLocator.GetInstance<IMepsUnit>().GetLanguage(bible.PublicationKey.MepsLanguage).Id;

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // The title is the chapter's multimedia label, or the first streamed file's title when
            // the chapter has none; First cannot throw because the empty case returned above.
            // Stream options for the playlist item are built from the same files and the settings
            // at the moment a playlist is chosen.
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForStreamingMedia(remoteMediaFiles, bible, chapterLocation,
                    bible.FindMultimediaForBibleChapter(chapterLocation)?.Label ?? remoteMediaFiles.First().Title,
                    () => verseMarkers.Select(marker => marker.Marker)),
                () => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                    async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingBiblePlaylistItemsAsync(
                        playlist, languageId, remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()), bible.BibleInfoForCitations, chapterLocation, verseMarkers, position)));
        }

        /// <summary>
        /// Streams a chapter of a Bible that is not installed, with the verse markers the streamed
        /// files carry.
        /// </summary>
        private async Task<IPlayerViewModel> FromRemoteBibleChapter(ChapterLocation chapterLocation, LanguageId language, Func<IEnumerable<IMediaFile>, IEnumerable<PubMediaVerseMarkerViewModel>> getVerseMarkers, IDialogInteractionViewModel interactions)
        {
            // The LanguageId is cast to int for the query but passed unchanged to the streaming
            // player item and the playlist adder.
            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(chapterLocation, (int)language, interactions, CreateStreamOverCellularGuard(interactions));

            if (remoteMediaFiles == null || !remoteMediaFiles.Any()) return null;

            // ToList fixes the output of getVerseMarkers as one list, so the player and a later
            // playlist add see the same marker objects rather than re-running the selector.
            var verseMarkers = new Lazy<IEnumerable<PubMediaVerseMarkerViewModel>>(() => getVerseMarkers(remoteMediaFiles).ToList());

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // The title always comes from the first streamed file. Adding to a playlist reads
            // verseMarkers.Value, so it builds the markers if the player has not asked for them
            // yet.
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForStreamingMedia(remoteMediaFiles, chapterLocation, language, remoteMediaFiles.First().Title,
                    () => verseMarkers.Value.Select(marker => marker.Marker)),
                () => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                    async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingBiblePlaylistItemsAsync(
                        playlist, language, remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()), chapterLocation, verseMarkers.Value, position)));
        }

        /// <summary>
        /// Streams the video of a publication document that is not on the device. One guard
        /// instance both wraps the query with GetResultOrDefaultAsync and is passed into it.
        /// </summary>
        private async Task<IPlayerViewModel> CreateStreamingDocumentPlayer(IPublication publication, Document document, IDialogInteractionViewModel interactions, Func<IEnumerable<JwpubParagraphMarkerViewModel>> createMarkers)
        {
            // Looked up before the query because the query takes it; it is reused later for the
            // playlist item's publication and document locations.
            var multimedia = publication.FindMultimediaForDocument(document);
            // Created once, so the wrapper and the query share the same prompts and the same
            // cellular decision.
            var guard = CreateStreamOverCellularGuard(interactions);
            // A refused prompt yields the default, so remoteMediaFiles can be null here as well as
            // empty; both end with a null player.
            var remoteMediaFiles = await guard.GetResultOrDefaultAsync(
                () => _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(multimedia, interactions, guard)
            );

            if (remoteMediaFiles == null || !remoteMediaFiles.Any()) return null;

            // createMarkers is not called unless the player or a playlist add needs markers.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(createMarkers);

            // Computed only after a non-empty query result, so a refused or empty stream does no
            // title lookup.
            var title = publication.GetViewTitle(document.MepsDocumentId);

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // The player receives only each view model's Marker, while the playlist selector
            // receives the paragraph marker view models themselves and turns them into playlist
            // item markers.
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForStreamingMedia(
                    remoteMedia: remoteMediaFiles,
                    publication: publication,
                    document: document,
                    videoTitle: title,
                    getMediaMarkers: () => markers.Value.Select(marker => marker.Marker)
                ),
                createPlaylist: () => CreatePlaylistSelector(
                    title: title,
                    remoteMediaFiles: remoteMediaFiles,
                    publication: publication,
                    multimedia: multimedia,
                    markers: () => markers.Value
                )
            );
        }

        /// <summary>
        /// Playlist items are always stored as streaming document items, with empty
        /// remoteMediaFiles for local media giving empty stream options.
        /// </summary>
        private Task<IPlaylistSelectorViewModel> CreatePlaylistSelector(string title, IEnumerable<IMediaFile> remoteMediaFiles, IPublication publication, Multimedia multimedia, Func<IEnumerable<JwpubParagraphMarkerViewModel>> markers)
        {
            // The location fields come from the multimedia record: MepsLanguageIndex and
            // MepsDocumentId are unwrapped twice and must hold values, a missing KeySymbol becomes
            // null, and an IssueTagNumber of zero or less becomes no issue. For example, issue tag
            // 0 gives null, while 7 gives 7. A missing Track gives a null track.
            return _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                onPlaylistSelected: async (playlist, position) =>
                {
                    // markers() runs when a playlist is picked, not when the selector is built.
                    // The dictionary is keyed by each entry's Marker, so two entries with the same
                    // Marker make ToDictionary throw.
                    await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        publicationLocation: new PublicationLocation(
                            (uint)multimedia.MepsLanguageIndex.Value.Value,
                            multimedia.KeySymbol.HasValue ? (string)multimedia.KeySymbol.Value : null,
                            (int)multimedia.IssueTagNumber > 0 ? (uint)(int)multimedia.IssueTagNumber : default(uint?)
                        ),
                        documentLocation: new DocumentLocation(
                            mepsLanguage: (uint)multimedia.MepsLanguageIndex.Value.Value,
                            mepsDocumentId: (uint)multimedia.MepsDocumentId.Value.Value,
                            track: (uint?)multimedia.Track?.Value
                        ),
                        mediaType: multimedia.MultimediaType.ToUserdataType(),
                        bibleInfo: publication.BibleInfoForCitations,
                        markers: markers()
                            .CreatePlaylistItemMarkers()
                            .ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        label: title,
                        streamOptions: remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()),
                        position: position
                    );
                }
            );
        }

        /// <summary>
        /// A document streamed from a finder link is added with the link's document and the
        /// markers picked from the streamed files.
        /// </summary>
        private Task<IPlaylistSelectorViewModel> CreatePlaylistSelector(string title, IEnumerable<IMediaFile> remoteMediaFiles, PublicationLocation publicationLocation, DocumentFinderLink link, Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>> markers)
        {
            // The document location takes its language from publicationLocation and its track from
            // the first streamed file, so remoteMediaFiles must not be empty. The media type is
            // always Video, the Bible info is the first one the MEPS unit lists, and the lazy
            // markers are read only when a playlist is chosen.
            return _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingDocumentPlaylistItemsAsync(
                    playlist,
                    publicationLocation,
                    new DocumentLocation(publicationLocation.MepsLanguage, (uint)link.MepsDocumentId, (uint?)remoteMediaFiles.First().Track),
                    PlaybackMediaType.Video,
                    _serviceLocator.GetInstance<IMepsUnit>().GetBibleInfos().First(),
                    markers.Value,
                    title,
                    remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()),
                    position));
        }

        /// <summary>
        /// Maps gatekeeper scope names to a user prompt; when a named gate is locked, the prompt's
        /// answer decides whether the guarded work runs.
        /// </summary>
        private IConditionalExecutor CreateStreamOverCellularGuard(IDialogInteractionViewModel interactions)
        {
            // Keys are gate names and values are the prompts whose answers decide whether guarded
            // work runs. A new map is made on every call, capturing this call's interactions.
            var fileNameTreatments = new Dictionary<string, Func<Task<bool>>>
            {
                ["offline_mode_gate_locked"] = () => interactions.StreamingOff()
            };

            // Connectivity is checked once, when the guard is built; a guard made on Wi-Fi has no
            // cellular prompt even if the device later switches to cellular.
            if (_serviceLocator.GetInstance<IConnectivity>().UsingCellular())
            {
                fileNameTreatments["stream_over_cellular_gate_locked"] = () =>
                    interactions.StreamOverCellular();
            }

            // Only the offline gate is always installed; the cellular gate is added just when the
            // connection is cellular, so a locked offline gate prompts even on Wi-Fi.
            return ConditionalExecutor.CreateOverridable(
                gatekeeper: default(IGatekeeperClient).GatekeeperAsync(),
                gateHandlers: fileNameTreatments
            );
        }

        /// <summary>
        /// Callers receive a view model that has already gone through play-mode setup and
        /// LoadAndFocus. Because TryLoadingAsync is awaited first, a slow item load delays the
        /// whole player creation.
        /// </summary>
        public async Task<IPlayerViewModel> CreateSingleDocumentPlayer(IPlayerItemViewModel playerItem, Func<Task<IPlaylistSelectorViewModel>> createPlaylist)
        {
            // The item is loaded before the view model is built so that the view model sees its
            // source and resolutions when InitializeForPlayMode reads them.
            await playerItem.TryLoadingAsync();

            // Settings are resolved from the locator for each player, and createPlaylist is passed
            // on without being called.
            var viewModel = new SingleDocumentPlayerViewModel(playerItem, createPlaylist, _serviceLocator.GetInstance<ISettings>());

            // Passing true always takes the source branch. For example, if the new view model has
            // no Source yet, AutoPlay becomes true and, when the item has a source, the differing
            // sources send SwitchSources.
            InitializeForPlayMode(viewModel, loadOrReloadSource: true);
            await viewModel.LoadAndFocus();

            return viewModel;
        }

        /// <summary>
        /// When loadOrReloadSource is false only the title, input flags and marker flag are
        /// refreshed; the current source, times and playback stay as they are.
        /// </summary>
        private static void InitializeForPlayMode(SingleDocumentPlayerViewModel playerViewModel, bool loadOrReloadSource)
        {
            var currentItem = playerViewModel.CurrentItem;
            if (loadOrReloadSource)
            {
                // A fresh or reloaded source clears any clip range and repeat left over from the
                // previous item.
                playerViewModel.StartTime = TimeSpan.Zero;
                playerViewModel.EndTime = TimeSpan.Zero;
                playerViewModel.Repeat = false;
                // Autoplay holds only for a first load (no source yet) or when playback was
                // already running, so a reload never starts a paused video by itself.
                playerViewModel.AutoPlay = (playerViewModel.Source == null) || playerViewModel.IsPlaying;
                // Compared before Source is overwritten; reading it afterwards would always report
                // no switch and send LoadReload instead of SwitchSources.
                var sourceSwitched = playerViewModel.Source != currentItem.Source;
                playerViewModel.Source = currentItem.Source;
                // Only the values of SourceResolutions are kept, in their enumeration order, and
                // ToList fixes them as a snapshot of the item at this moment.
                playerViewModel.SourceResolutions = currentItem.SourceResolutions.Select(entry => entry.Value).ToList();
                // For example, an old source A and a new source B send SwitchSources, while A
                // replaced by the same A, or null by null, sends LoadReload.
                playerViewModel.Execute(sourceSwitched ? PlayerAction.SwitchSources : PlayerAction.LoadReload);
            }

            // Gestures and keyboard input are turned on in both branches, so an earlier disabling
            // is undone whenever play mode is set up.
            playerViewModel.AllowGestures = true;
            playerViewModel.AllowKeyboard = true;
            playerViewModel.Title = currentItem.Title;
            // The cast assumes the player item also implements a marker collection; an item that
            // does not throws here.
            playerViewModel.HasMediaMarkers = !((ICollectionViewModel<IMediaMarkerViewModel>)currentItem).IsEmpty;
        }

        /// <summary>
        /// Returns an observable rather than a player item: the mediator lookup for the multimedia
        /// is deferred until subscription and runs again for each subscriber. Each mediator item
        /// found becomes one streaming player item whose thumbnail is that item's image and whose
        /// share link points at it.
        /// </summary>
        public IObservable<IPlayerItemViewModel> CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, Multimedia multimedia, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            return Observable
                .Defer(() => _serviceLocator.GetInstance<IRenviniaMediator>().FindMediaItem(multimedia)) 
                .Select(mediatorItem =>
                {
                    // The share link generator is called only when createShareLink is invoked, and
                    // it uses documentTitle, the same title shown on the player.
                    return CreateForStreamingMedia(
                        remoteMedia: remoteMedia,
                        videoTitle: documentTitle,
                        thumbnail: GetMediatorItemImage(mediatorItem),
                        getMediaMarkers: getMediaMarkers,
                        settings: _serviceLocator.GetInstance<ISettings>(),
                        createShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                            .CreateShareMediatorLink(
                                mediatorItem: mediatorItem, 
                                title: documentTitle
                            ),
                        clippedDuration: clippedDuration
                    );
                });
        }

        /// <summary>
        /// The share link is built from the document's own Title, language and id, so it can differ
        /// from videoTitle, which is only shown on the player.
        /// </summary>
        public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, IPublication publication, Document document, string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            // The poster comes from the publication's table-of-contents image for the document,
            // read when subscribed.
            return CreateForStreamingMedia(
                remoteMedia: remoteMedia,
                videoTitle: videoTitle,
                thumbnail: Observable.Defer(() => Observable.Return(publication.GetTocDocumentImagePath(document.MepsDocumentId))),
                getMediaMarkers: getMediaMarkers,
                settings: _serviceLocator.GetInstance<ISettings>(),
                createShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                    .CreateShareDocumentLink(
                        title: document.Title, 
                        mepsLanguage: (int)document.MepsLanguageIndex, 
                        mepsDocumentId: (int)document.MepsDocumentId
                    ),
                clippedDuration: clippedDuration
            );
        }

        public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, RefPublication refPublication, Extract extract, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            // The thumbnail takes only the first catalog value, so later catalog updates do not
            // change it. When the catalog has no publication for refPublication, the thumbnail
            // observable emits nothing. The share link pairs the referenced publication's language
            // with the extract's referenced document id.
            return CreateForStreamingMedia(
                remoteMedia: remoteMedia,
                videoTitle: documentTitle,
                thumbnail: Observable.Defer(() => _serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog)
                    .Take(1)
                    .SelectMany(catalog => catalog.FindPublication(refPublication))
                    .Where(publication => publication != null)
                    .Select(publication => publication.Images)
                    .SelectMany(GetCatalogedImage),
                getMediaMarkers: getMediaMarkers,
                settings: _serviceLocator.GetInstance<ISettings>(),
                createShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                    .CreateShareDocumentLink(
                        title: documentTitle,
                        mepsLanguage: (int)refPublication.MepsLanguageIndex,
                        mepsDocumentId: (int)extract.RefMepsDocumentId
                    ),
                clippedDuration: clippedDuration
            );
        }
    }
}
