/*
 * Builds the player's playlist-selector view models and the marker lists that feed them. Each
 * Create method resolves a playlist selector generator from _serviceLocator and passes it an async
 * callback that receives the chosen playlist and a position, then hands location, media type,
 * Bible info, markers and title to an IPlaylistItemAdder. Services used inside a callback are
 * resolved only when that callback is invoked, and the Lazy marker inputs are read there as well,
 * so marker work happens only when an item is actually added. The static helpers and the Get
 * methods pass marker data through to the marker view model generator or reshape it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        /// <summary>
        /// The document location combines the document's language index and document id with the
        /// multimedia track, which stays null when the multimedia has no Track. The marker
        /// dictionary is keyed by each view model's inner Marker, so two view models sharing one
        /// Marker make ToDictionary throw ArgumentException when the callback runs.
        /// </summary>
        public async Task<IPlaylistSelectorViewModel> CreateInstalledDocumentPlaylistSelector(string title,
            Lazy<IEnumerable<JwpubParagraphMarkerViewModel>> markers, IPublication targetPublication, Document document,
            Multimedia multimedia, IMediaCard mediaCard)
        {
            var generator = _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>();

            return
                await generator.CreateAsync(
                    async (playlist, position) =>
                    {
                        var playlistItemAdder = _serviceLocator.GetInstance<IPlaylistItemAdder>();
                        await playlistItemAdder.AddInstalledDocumentPlaylistItemsAsync(playlist,
                            targetPublication.PublicationKey.ToPublicationLocation(), new DocumentLocation((uint) document.MepsLanguageIndex.Value,
                                (uint) document.MepsDocumentId.Value, (uint?) multimedia.Track?.Value),
                            mediaCard.MediaKey.MediaType.ToUserdataType(),
                            targetPublication.BibleInfoForCitations,
                            markers.Value.CreatePlaylistItemMarkers().ToDictionary(
                                entry => entry.Key.Marker, entry => entry.Value), title, mediaCard, position);
                    });
        }

        /// <summary>
        /// Only the Multimedia half of the pair is checked; the Document key is ignored. The
        /// Multimedia's MepsDocumentId is converted to int? before it is compared with the link's
        /// document id.
        /// </summary>
        public static bool IsDocumentMultimedia(KeyValuePair<Document, Multimedia> entry, DocumentFinderLink link)
        {
            return (int?) entry.Value.MepsDocumentId == link.MepsDocumentId;
        }

        public IEnumerable<JwpubParagraphMarkerViewModel> GetMarkerViewModels(DocumentFinderLink link, IPublication targetPublication)
        {
            // ToList materializes the markers once, so enumerating the result again does not rerun
            // the generator.
            var markerViewModelGenerator = _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>();

            return markerViewModelGenerator.GetMediaMarkerViewModels(link, targetPublication).ToList();
        }

        public IEnumerable<JwpubParagraphMarkerViewModel> GetMarkerViewModels(InternalLink link, IPublication publication)
        {
            // Same materialization as the DocumentFinderLink overload, but the markers are
            // resolved from an internal link within a publication.
            var markerViewModelGenerator = _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>();

            return markerViewModelGenerator.GetMediaMarkerViewModels(link, publication).ToList();
        }

        public IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(
            IEnumerable<IMediaFile> remoteMediaFiles, DocumentFinderLink link)
        {
            // Passes straight through to the marker generator; the returned dictionary maps each
            // marker view model to the paragraph marker stored on a playlist item.
            var markerViewModelGenerator = _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>();

            return markerViewModelGenerator.GetParagraphMarkers(remoteMediaFiles, link);
        }

        public IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(
            IEnumerable<IMediaFile> remoteMediaFiles, Extract extract)
        {
            // Extract counterpart of the overload above. The remote media files supply the markers
            // and the extract supplies the document context.
            var markerViewModelGenerator = _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>();

            return markerViewModelGenerator.GetParagraphMarkers(remoteMediaFiles, extract);
        }

        public static IEnumerable<IMediaMarkerViewModel> GetOrderedMarkers(
            Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>> markers)
        {
            // The Lazy is forced when this method is called, but the sort by Start runs only when
            // the result is enumerated. OrderBy is stable, so markers with equal Start keep their
            // dictionary order.
            return markers.Value.Keys.OrderBy(marker => marker.Start);
        }

        public static IEnumerable<IMediaMarkerViewModel> GetMediaMarkers(
            Lazy<IEnumerable<JwpubParagraphMarkerViewModel>> markers)
        {
            // The Lazy value is read at call time. The projection drops the paragraph view model
            // wrapper and keeps only its Marker.
            return from marker in markers.Value
                select marker.Marker;
        }

        public async Task<IPlaylistSelectorViewModel> CreateStreamingDocumentPlaylistSelector(IEnumerable<IMediaFile> remoteMediaFiles,
            DocumentFinderLink link, Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>> markers,
            ICatalogPublication targetPublication, string keySymbol, string title)
        {
            var playlistSelectorViewGenerator = _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>();

            return
                await playlistSelectorViewGenerator.CreateAsync(
                    async (playlist, position) =>
                    {
                        var playlistItemAdder = _serviceLocator.GetInstance<IPlaylistItemAdder>();

                        // Language and issue come from the catalog publication, while the key
                        // symbol is supplied separately by the caller.
                        var publicationLocation = new PublicationLocation(targetPublication.MepsLanguageId, keySymbol,
                            targetPublication.IssueTagNumber);
                        // Only the first remote file decides the track. An empty sequence makes
                        // First throw InvalidOperationException inside the callback, not when the
                        // selector is created.
                        var mediaFile = remoteMediaFiles.First();

                        // Media type is fixed to Video. The first Bible info from the unit is
                        // used, not one chosen by name as in the extract selector. The stream
                        // options are built from every remote file together with the app settings.
                        await playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(playlist,
                            publicationLocation,
                            new DocumentLocation(targetPublication.MepsLanguageId, (uint) link.MepsDocumentId,
                                mediaFile.HasTrack ? (uint) mediaFile.Track : (uint?) null),
                            PlaybackMediaType.Video,
                            _serviceLocator.GetInstance<IMepsUnit>().GetBibleInfos().First(),
                            markers.Value,
                            title,
                            remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()),
                            position);
                    });
        }

        public IObservable<ICatalogPublication> FindCatalogPublication(RefPublication refPublication)
        {
            // Defer postpones resolving the catalog client and reading CurrentCatalog until
            // subscription, so each subscriber gets the catalog current at that moment. SelectMany
            // flattens the lookup results from every catalog the stream emits into one stream.
            return Observable.Defer(() => _serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog)
                .SelectMany(catalog => catalog.FindPublication(refPublication));
        }

        public async Task<IPlaylistSelectorViewModel> CreateExtractPlaylistSelector(RefPublication refPublication,
            IEnumerable<IMediaFile> remoteMediaFiles, Extract extract,
            Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>> markers, string keySymbol, string title)
        {
            var playlistSelectorViewGenerator = _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>();

            return
                await playlistSelectorViewGenerator.CreateAsync(
                    async (playlist, position) =>
                    {
                        var playlistItemAdder = _serviceLocator.GetInstance<IPlaylistItemAdder>();

                        // Language comes from the referenced publication's language index, and the
                        // issue tag is cast through int to uint.
                        var publicationLocation = new PublicationLocation(
                            (uint) refPublication.MepsLanguageIndex.Value,
                            keySymbol,
                            (uint) (int) refPublication.IssueTagNumber);
                        var mediaFile = remoteMediaFiles.First();

                        await playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(playlist,
                            publicationLocation,
                            new DocumentLocation((uint) refPublication.MepsLanguageIndex.Value, (uint) extract.RefMepsDocumentId.Value,
                                mediaFile.HasTrack ? (uint) mediaFile.Track : (uint?) null),
                            PlaybackMediaType.Video,
                            _serviceLocator.GetInstance<IMepsUnit>().GetBibleInfos().First(info =>
                                info.Name == refPublication.BibleVersionForCitations),
                            markers.Value,
                            title,
                            remoteMediaFiles.ToStreamOptions(_serviceLocator.GetInstance<ISettings>()),
                            position);
                    });
        }

        public Task<IPlaylistSelectorViewModel> CreateInternalLinkPlaylistSelector(string title,
            IEnumerable<IMediaFile> remoteMediaFiles, IPublication publication, Multimedia multimedia,
            Lazy<IEnumerable<JwpubParagraphMarkerViewModel>> markers)
        {
            // Wrapping the Lazy in a lambda keeps marker creation deferred until that function is
            // invoked.
            return CreatePlaylistSelector(title, remoteMediaFiles, publication, multimedia, () => markers.Value);
        }

        public async Task<IPlaylistSelectorViewModel> CreateLocalFilePlaylistSelector(IMediaCard mediaCard)
        {
            var playlistSelectorViewGenerator = _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>();

            // The position argument is discarded and null is passed in its slot, so local files
            // are added without the position the selector offers.
            return
                await playlistSelectorViewGenerator.CreateAsync(
                    async (playlist, _) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddLocalMediatorPlaylistItemAsync(playlist, mediaCard, null));
        }

        public IEnumerable<IMediaMarkerViewModel> GetMediaMarkerViewModels(IEnumerable<IMediaFile> remoteMediaFiles)
        {
            var markerViewModelGenerator = _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>();

            return markerViewModelGenerator.GetMediaMarkerViewModels(remoteMediaFiles);
        }

        public async Task<IPlaylistSelectorViewModel> CreateStreamingFilePlaylistSelector(IMediaItem mediatorItem)
        {
            var playlistSelectorViewGenerator = _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>();

            // Unlike the local-file selector, the streaming media item is added at the position
            // the selector supplies.
            return
                await playlistSelectorViewGenerator.CreateAsync(
                    async (playlist, position) => await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddStreamingMediatorPlaylistItemAsync(playlist, mediatorItem, position));
        }

        public IObservable<string> CalculateImagePath(IPublication publication, Document document)
        {
            // The image path is computed immediately when this method is called. Observable.Return
            // then emits that single value to each subscriber and completes.
            return Observable.Return(publication.GetTocDocumentImagePath(document.MepsDocumentId));
        }
    }
}
