using System;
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
        public async Task<IPlayerViewModel> FromRemoteMediatorMedia(IMediaItem mediatorItem, IDialogInteractionViewModel interactions)
        {
            mediatorItem = mediatorItem ?? throw new ArgumentNullException(nameof(mediatorItem));
            interactions = interactions ?? throw new ArgumentNullException(nameof(interactions));

            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(
                mediatorItem,
                interactions,
                guard: CreateStreamOverCellularGuard(interactions)
            );

            // No streamable files means no player; callers get null rather than an exception.
            if (!remoteMediaFiles.Any()) return null;

            // Markers are fetched at most once and only when first needed; the player and the
            // playlist selector share the same Lazy, so the mediator is not queried twice.
            var markers = new Lazy<IEnumerable<IMediaMarkerViewModel>>(() =>
                _serviceLocator.GetInstance<IRenviniaMediator>().FindMediaItemMarkers(mediatorItem)
                    .Select(x => x.ToMarkerPlayer())
                    .ToList()
            );

            // The generator is resolved from the locator instead of using this instance, so a
            // registered override of the creation methods takes effect.
            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForStreamingMedia(
                    remoteMedia: remoteMediaFiles,
                    mediatorItem: mediatorItem,
                    documentTitle: mediatorItem.Title,
                    getMediaMarkers: () => markers.Value
                ),
                createPlaylist: () => CreatePlaylistSelector(
                    title: mediatorItem.Title,
                    remoteMediaFiles: remoteMediaFiles,
                    publication: null,
                    multimedia: mediatorItem.ToMultimedia(),
                    markers: () => markers.Value.Select(marker => new JwpubParagraphMarkerViewModel(marker))
                )
            );
        }

        public Task<IPlayerViewModel> CreateLocalDocumentPlayer(IPublication publication, IMediaCard mediaCard, Document document, Multimedia multimedia, Func<IEnumerable<JwpubParagraphMarkerViewModel>> createParagraphMarkers)
        {
            // Title is resolved once and shared by the player and the playlist item so both show
            // the same text.
            var title = publication.GetViewTitle(document.MepsDocumentId);

            // Wrapped in Lazy so the player's marker list and the playlist markers come from one
            // invocation of createParagraphMarkers.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(createParagraphMarkers);

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            return playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForLocalMedia(
                    mediaCard: mediaCard,
                    getMediaMarkers: () => markers.Value.Select(marker => marker.Marker),
                    getPosterPath: Observable.Defer(() =>
                        publication.GetThumbnailImagePath(multimedia.ClassNumber).ToObservable()
                    ),
                    title: title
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
            var languageId = _serviceLocator.GetInstance<IMepsUnit>().GetLanguage(mediaCard.MediaKey.MepsLanguage)?.Id;
            if (languageId == null)
            {
                throw new Exception($"Unknown language: {mediaCard.MediaKey.MepsLanguage}");
            }

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            return await playerViewModelGenerator.CreateSingleDocumentPlayer(
                playerViewModelGenerator.CreateForLocalMedia(
                    mediaCard: mediaCard,
                    getMediaMarkers: () => verseMarkers.Select(markerViewModel => markerViewModel.Marker),
                    getPosterPath: Observable.Defer(() =>
                        bible.GetThumbnailImagePath(bible.FindMultimediaForBibleChapter(chapterLocation).ClassNumber).ToObservable()
                    ),
                    title: bible.FindMultimediaForBibleChapter(chapterLocation).Label
                ),
                createPlaylist: () => CreatePlaylistSelector(
                    title: mediaCard.Title,
                    remoteMediaFiles: Enumerable.Empty<IMediaFile>(),
                    publication: bible,
                    multimedia: bible.FindMultimediaForBibleChapter(chapterLocation),
                    markers: () => verseMarkers
                )
            );
        }

        private async Task<IPlayerViewModel> CreateStreamingDocumentPlayer(IPublication publication, Document document, IDialogInteractionViewModel interactions, Func<IEnumerable<JwpubParagraphMarkerViewModel>> createMarkers)
        {
            var multimedia = publication.FindMultimediaForDocument(document);
            var guard = CreateStreamOverCellularGuard(interactions);
            // A refused prompt yields the default, so remoteMediaFiles can be null here as well as
            // empty; both end with a null player.
            var remoteMediaFiles = await guard.GetResultOrDefaultAsync(
                () => _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(document.ToMediaQuery(multimedia), interactions, guard)
            );

            if (remoteMediaFiles == null || !remoteMediaFiles.Any()) return null;

            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(createMarkers);

            // Computed only after a non-empty query result, so a refused or empty stream does no
            // title lookup.
            var title = publication.GetViewTitle(document.MepsDocumentId);

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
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
            return _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        locationId: new PublicationLocation(
                            (uint)multimedia.MepsLanguageIndex.Value.Value,
                            multimedia.KeySymbol.HasValue ? (string)multimedia.KeySymbol.Value : null,
                            (int)multimedia.IssueTagNumber > 0 ? (uint)(int)multimedia.IssueTagNumber : default(uint?)
                        ),
                        documentLocation: new DocumentLocation(
                            mepsLanguageId: (uint)multimedia.MepsLanguageIndex.Value.Value,
                            mepsDocumentId: (uint)multimedia.MepsDocumentId.Value.Value,
                            track: (uint?)multimedia.Track?.Value
                        ),
                        type: multimedia.MultimediaType.ToUserdataType(),
                        bibleInfoForCitations: publication.BibleInfoForCitations,
                        markers: markers()
                            .CreatePlaylistItemMarkers()
                            .ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        title: title,
                        streamOptions: remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()),
                        position: position
                    );
                }
            );
        }

        /// <summary>
        /// Maps gatekeeper scope names to a user prompt; when a named gate is locked, the prompt's
        /// answer decides whether the guarded work runs.
        /// </summary>
        private IConditionalExecutor CreateStreamOverCellularGuard(IDialogInteractionViewModel interactions)
        {
            var fileNameTreatments = new Dictionary<string, Func<Task<bool>>>
            {
                ["offline_mode_gate_locked"] = () => interactions.StreamingOff()
            };

            if (_serviceLocator.GetInstance<IConnectivity>().UsingCellular())
            {
                fileNameTreatments["stream_over_cellular_gate_locked"] = () =>
                    interactions.StreamOverCellular();
            }

            // Only the offline gate is always installed; the cellular gate is added just when the
            // connection is cellular, so a locked offline gate prompts even on Wi-Fi.
            return ConditionalExecutor.CreateOverridable(
                gatekeepers: default(IGatekeeperClient).GatekeeperAsync(),
                scopes: fileNameTreatments
            );
        }

        public async Task<IPlayerViewModel> CreateSingleDocumentPlayer(IPlayerItemViewModel playerItem, Func<Task<IPlaylistSelectorViewModel>> createPlaylist)
        {
            // The item is loaded before the view model is built so that the view model sees its
            // source and resolutions when InitializeForPlayMode reads them.
            await playerItem.TryLoadingAsync();

            var viewModel = new SingleDocumentPlayerViewModel(playerItem, createPlaylist, _serviceLocator.GetInstance<ISettings>());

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
                playerViewModel.SourceResolutions = currentItem.SourceResolutions.Select(entry => entry.Value).ToList();
                playerViewModel.Execute(sourceSwitched ? PlayerAction.SwitchSources : PlayerAction.LoadReload);
            }

            playerViewModel.AllowGestures = true;
            playerViewModel.AllowKeyboard = true;
            playerViewModel.Title = currentItem.Title;
            // The cast assumes the player item also implements a marker collection; an item that
            // does not throws here.
            playerViewModel.HasMediaMarkers = !((ICollectionViewModel<IMediaMarkerViewModel>)currentItem).IsEmpty;
        }

        public IObservable<IPlayerItemViewModel> CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, Multimedia multimedia, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            return Observable
                .Defer(() => _serviceLocator.GetInstance<IRenviniaMediator>().FindMediaItem(multimedia)) 
                .Select(mediatorItem =>
                {
                    return CreateForStreamingMedia(
                        remoteMedia: remoteMedia,
                        documentTitle: documentTitle,
                        getPosterPath: GetMediatorItemImage(mediatorItem),
                        getMediaMarkers: getMediaMarkers,
                        settings: _serviceLocator.GetInstance<ISettings>(),
                        getShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                            .CreateShareMediatorLink(
                                mediatorItem: mediatorItem, 
                                mediaTitle: documentTitle
                            ),
                        clippedDuration: clippedDuration
                    );
                });
        }

        public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, IPublication publication, Document document, string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            // The poster comes from the publication's table-of-contents image for the document,
            // read when subscribed.
            return CreateForStreamingMedia(
                remoteMedia: remoteMedia,
                documentTitle: videoTitle,
                getPosterPath: Observable.Defer(() => Observable.Return(publication.GetTocDocumentImagePath(document.MepsDocumentId))),
                getMediaMarkers: getMediaMarkers,
                settings: _serviceLocator.GetInstance<ISettings>(),
                getShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                    .CreateShareDocumentLink(
                        documentTitle: document.Title, 
                        mepsLanguageId: (int)document.MepsLanguageIndex, 
                        mepsDocumentId: (int)document.MepsDocumentId
                    ),
                clippedDuration: clippedDuration
            );
        }

        public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, RefPublication refPublication, Extract extract, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
        {
            return CreateForStreamingMedia(
                remoteMedia: remoteMedia,
                documentTitle: documentTitle,
                getPosterPath: Observable.Defer(() => _serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog)
                    .Take(1)
                    .SelectMany(catalog => catalog.FindPublication(refPublication))
                    .Where(publication => publication != null)
                    .Select(publication => publication.Images)
                    .SelectMany(GetCatalogedImage),
                getMediaMarkers: getMediaMarkers,
                settings: _serviceLocator.GetInstance<ISettings>(),
                getShareLink: () => _serviceLocator.GetInstance<IShareViewModelGenerator>()
                    .CreateShareDocumentLink(
                        documentTitle: documentTitle,
                        mepsLanguageId: (int)refPublication.MepsLanguageIndex,
                        mepsDocumentId: (int)extract.RefMepsDocumentId
                    ),
                clippedDuration: clippedDuration
            );
        }
    }
}
