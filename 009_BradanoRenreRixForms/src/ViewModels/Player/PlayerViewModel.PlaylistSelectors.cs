/*
 * Builds playlist selector view models for media tied to a publication document, an extract, or an
 * extract's source publication. Each factory gives IPlaylistSelectorViewModelGenerator.CreateAsync
 * a callback that receives the playlist and position the user picked, and only then calls the
 * matching IPlaylistItemAdder method. No item is added until that choice is made.
 * Installed-document variants pass the media card as the reference item, while streaming variants
 * pass stream options instead. Paragraph markers are either generated lazily inside the callback
 * or, for the source variant, built beforehand (for example by CreateExtractMediaMarkerDictionary)
 * and passed in.
 */
using System;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Userdata;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Services.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public static partial class PlayerViewModel
    {
        /// <summary>
        /// Takes the markers already wrapped in a Lazy from the caller, so marker generation runs
        /// when the callback first reads markers.Value, unless the caller has already read it. The
        /// media type for the document location comes from the media card's key, not from the
        /// multimedia.
        /// </summary>
        public static async Task<IPlaylistSelectorViewModel> CreateInstalledDocumentPlaylistSelectorViewModelAsync(
            Document document,
            IPublication publication,
            Lazy<IEnumerable<JwpubParagraphMarkerViewModel>> markers,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder,
            Multimedia multimedia,
            IMediaCard mediaCard,
            string title)
        {
            return await playlistSelectorGenerator.CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    // The location is rebuilt on every callback call from the document's language
                    // index and document id, and the issue tag is null when the multimedia has no
                    // Track. Markers are keyed by each view model's Marker. If two view models
                    // share a Marker, ToDictionary throws and the add fails.
                    await playlistItemAdder.AddInstalledDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        targetPublicationLocation: publication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            mepsLanguageIndex: (uint)document.MepsLanguageIndex.Value,
                            mepsDocumentId: (uint)document.MepsDocumentId.Value,
                            mepsDocumentIssueTagNumber: multimedia.Track is object ? (uint?)multimedia.Track.Value.Value : null),
                        documentLocationType: mediaCard.MediaKey.MediaType.ToUserdataType(),
                        citationBibleInfo: publication.BibleInfoForCitations,
                        paragraphMarkers: markers.Value.CreatePlaylistItemMarkers().ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        label: title,
                        position: position,
                        referenceItem: mediaCard);
                });
        }

        /// <summary>
        /// Performs the same installed-document add as the method above, but builds the markers
        /// itself from the extract within the target publication instead of taking them from the
        /// caller.
        /// </summary>
        public static async Task<IPlaylistSelectorViewModel> CreateFromExtractPublicationPlaylistSelectorViewModelAsync(
            IMediaMarkerViewModelGenerator markerGenerator,
            Document document,
            Extract extract,
            IPublication targetPublication,
            Multimedia multimedia,
            IMediaCard mediaCard,
            string title,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            // The Lazy defers marker generation until the first add. ToList fixes the result, so
            // later adds from the same selector reuse that list instead of generating it again.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => markerGenerator.GetMediaMarkerViewModels(extract, targetPublication).ToList());

            return await playlistSelectorGenerator.CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    await playlistItemAdder.AddInstalledDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        targetPublicationLocation: targetPublication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            mepsLanguageIndex: (uint)document.MepsLanguageIndex.Value,
                            mepsDocumentId: (uint)document.MepsDocumentId.Value,
                            mepsDocumentIssueTagNumber: multimedia.Track is object ? (uint?)multimedia.Track.Value.Value : null),
                        documentLocationType: mediaCard.MediaKey.MediaType.ToUserdataType(),
                        citationBibleInfo: targetPublication.BibleInfoForCitations,
                        paragraphMarkers: markers.Value.CreatePlaylistItemMarkers().ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        label: title,
                        position: position,
                        referenceItem: mediaCard);
                });
        }

        /// <summary>
        /// Streaming counterpart for a whole document. Markers come from the document itself, the
        /// media type comes from multimedia.MultimediaType, and streamOptions takes the place of
        /// the media card reference item.
        /// </summary>
        public static async Task<IPlaylistSelectorViewModel> CreateFromDocumentPublicationPlaylistSelectorViewModelAsync(
            IMediaMarkerViewModelGenerator markerGenerator,
            Document document,
            IPublication targetPublication,
            Multimedia multimedia,
            string title,
            StreamOptions streamOptions,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder)
        {
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => markerGenerator.GetMediaMarkerViewModels(document, targetPublication).ToList());

            return await playlistSelectorGenerator.CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    // Uses the streaming add, which takes stream options and no reference item,
                    // unlike the installed-document adds above.
                    await playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        targetPublicationLocation: targetPublication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            mepsLanguageIndex: (uint)document.MepsLanguageIndex.Value,
                            mepsDocumentId: (uint)document.MepsDocumentId.Value,
                            mepsDocumentIssueTagNumber: multimedia.Track is object ? (uint?)multimedia.Track.Value.Value : null),
                        documentLocationType: multimedia.MultimediaType.ToUserdataType(),
                        citationBibleInfo: targetPublication.BibleInfoForCitations,
                        paragraphMarkers: markers.Value.CreatePlaylistItemMarkers().ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        label: title,
                        streamOptions: streamOptions,
                        position: position);
                });
        }

        /// <summary>
        /// Streaming add for an extract. Markers are generated from the extract within the target
        /// publication, while the location still points at the given document and the multimedia's
        /// issue tag.
        /// </summary>
        public static async Task<IPlaylistSelectorViewModel> CreateFromExtractDestinationPlaylistSelectorViewModelAsync(
            IMediaMarkerViewModelGenerator markerGenerator,
            Extract extract,
            IPublication targetPublication,
            IPubMediaClient pubMediaClient,
            Multimedia multimedia,
            IMepsUnit mepsUnit,
            IDialogInteractionViewModel interactions,
            IConditionalExecutor guard,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder,
            Document document,
            string title,
            StreamOptions streamOptions)
        {
            // The same deferred, cached marker list as the other factories, so the extract is only
            // resolved into markers once an add actually happens.
            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => markerGenerator.GetMediaMarkerViewModels(extract, targetPublication).ToList());

            return await playlistSelectorGenerator.CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    await playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        targetPublicationLocation: targetPublication.PublicationKey.ToPublicationLocation(),
                        new DocumentLocation(
                            mepsLanguageIndex: (uint)document.MepsLanguageIndex.Value,
                            mepsDocumentId: (uint)document.MepsDocumentId.Value,
                            mepsDocumentIssueTagNumber: multimedia.Track is object ? (uint?)multimedia.Track.Value.Value : null),
                        documentLocationType: multimedia.MultimediaType.ToUserdataType(),
                        citationBibleInfo: targetPublication.BibleInfoForCitations,
                        paragraphMarkers: markers.Value.CreatePlaylistItemMarkers().ToDictionary(entry => entry.Key.Marker, entry => entry.Value),
                        label: title,
                        streamOptions: streamOptions,
                        position: position);
                });
        }

        /// <summary>
        /// Returns every paragraph marker the remote media files hold for the document the extract
        /// refers to, keyed by marker view model. When the files yield no lookup, the result is an
        /// empty dictionary.
        /// </summary>
        public static IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> CreateExtractMediaMarkerDictionary(
            IEnumerable<IMediaFile> remoteMediaFiles,
            Extract extract)
        {
            var lookup = remoteMediaFiles.GetParagraphMarkersLookup();
            // A null lookup yields an empty dictionary rather than an exception. Otherwise the
            // extract's RefMepsDocumentId selects that document's markers, and each key is
            // converted with ToViewModel.
            var allParagraphMarkers = lookup is null
                ? new Dictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>()
                : lookup.GetParagraphMarkers((int)extract.RefMepsDocumentId).ToDictionary(entry => entry.Key.ToViewModel(), entry => entry.Value);
            // Flags each marker as inside or outside the extract and hands those flags to
            // OrderAndFocus. The dictionary returned below is still allParagraphMarkers, holding
            // all of the document's markers.
            allParagraphMarkers.ToDictionary(entry => entry.Key, entry => IsInExtract(entry.Value.ParagraphRange)).OrderAndFocus();
            return allParagraphMarkers;

            // Both bounds are inclusive. With extract ordinals 3 to 7, ranges 4 to 6 and 3 to 7
            // are inside, while 2 to 5 and 5 to 9 are not. The end of the range is taken from
            // GetEndParagraphIndex.
            bool IsInExtract(PlaylistItemMarkerParagraphRange range) =>
                extract.RefBeginParagraphOrdinal <= range.StartParagraphIndex && extract.RefEndParagraphOrdinal >= GetEndParagraphIndex(range);
        }

        /// <summary>
        /// Adds items that point back to the extract's source publication through refPublication,
        /// together with catalog and mepsUnit. Unlike the other factories, it takes markers already
        /// built, such as the dictionary CreateExtractMediaMarkerDictionary returns, and passes
        /// only their values to the adder.
        /// </summary>
        public static async Task<IPlaylistSelectorViewModel> CreateExtractSourcePlaylistSelectorViewModelAsync(
            IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> markers,
            RefPublication refPublication,
            ICatalog catalog,
            IMepsUnit mepsUnit,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPlaylistItemAdder playlistItemAdder,
            string title,
            StreamOptions streamOptions)
        {
            return await playlistSelectorGenerator.CreateAsync(
                addToPlaylist: async (playlist, position) =>
                {
                    // Only markers.Values reaches the adder, so the view model keys are dropped.
                    // Any ordering or focus applied to them does not travel with the items.
                    await playlistItemAdder.AddSourcePublicationDocumentPlaylistItemsAsync(
                        playlist: playlist,
                        refPublication: refPublication,
                        catalog: catalog,
                        mepsUnit: mepsUnit,
                        paragraphMarkers: markers.Values,
                        label: title,
                        streamOptions: streamOptions,
                        position: position);
                });
        }
    }
}
