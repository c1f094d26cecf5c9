/*
 * Builds a streaming player view model for media tied to an installed publication, either a
 * document extract or a standalone multimedia item. For an extract, media is found through the
 * extract's own multimedia entry or, when it has none, through a matching catalog publication.
 * Lookup failures inform the user through the dialog interactions and yield null. Remote media
 * files come from the pub-media library service with a cellular-streaming guard, and markers are
 * wrapped in a Lazy so they are built only when the player first asks for them. Both entry points
 * then wrap the media for streaming and create a single-document player whose playlist selection
 * goes through the playlist selector generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

using Splat;

using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.Meps.Common;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.Validation.DocumentCodes;
using Bradano.Meps.Validation.FinderUriGenerator;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        /// <summary>
        /// Throws on a null extract, publication or interactions, but returns null rather than
        /// throwing when no playable media can be located, so callers must handle a null player.
        /// </summary>
        public async Task<IPlayerViewModel> FromInstalledPublicationDocument(Extract extract, Meps.JWPub.IPublication sourcePublication, IDialogInteractionViewModel interactions)
        {
            if (sourcePublication is null)
            {
                throw new ArgumentNullException(nameof(sourcePublication));
            }

            if (extract is null)
            {
                throw new ArgumentNullException(nameof(extract));
            }

            if (interactions is null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            var refPublication = sourcePublication.GetRefPublication(extract);
            var multimedia = sourcePublication.GetExtractMultimedia(extract);
            IEnumerable<IMediaFile> remoteMediaFiles;
            string keySymbol;

            // A null multimedia entry means the extract carries no media reference of its own, so
            // the catalog is searched instead.
            if (multimedia is null)
            {
                // Defer resolves the catalog only on subscription. A publication matches only when
                // key symbol, language id and source symbol all agree and its document codes
                // contain the content identifier taken from the extract's referenced document id.
                // FirstOrDefaultAsync yields null when nothing matches.
                var catalogPublication = await Observable.SelectMany(
                        Observable.Defer(() => Observable.Return(_serviceLocator.GetInstance<ICatalog>())),
                        catalog => catalog.CatalogPublications
                            .Where(pub => pub.KeySymbol == sourcePublication.Publication.KeySymbol
                                && pub.MepsLanguageId == sourcePublication.Publication.MepsLanguage.Id
                                && pub.Symbol == sourcePublication.Publication.SourceSymbol
                                && DocumentCodeParser.ContainsCode(pub.DocumentCodes, DocumentIdExtractor.ExtractContentIdentifier(extract.RefMepsDocumentId))))
                    .FirstOrDefaultAsync();
                if (catalogPublication is null)
                {
                    await interactions.Inform.Handle(InformDialog.FileNotAvailable);
                    return null;
                }

                // Queries by the referenced document id within the matched catalog publication;
                // exceptions here are not caught and propagate to the caller.
                remoteMediaFiles = await _serviceLocator.GetInstance<Services.PubMedia.IPubMediaLibraryQueries>().Query(
                    mepsDocumentId: (int)extract.RefMepsDocumentId,
                    catalogPublication,
                    interactions,
                    CreateStreamOverCellularGuard(interactions)
                );
                keySymbol = catalogPublication.KeySymbol;
            }
            else
            {
                // An absent key symbol on the multimedia entry leaves keySymbol null.
                keySymbol = multimedia.KeySymbol.HasValue ? (string)multimedia.KeySymbol.Value : null;
                // Any exception from this query is turned into a "file not available" notice and a
                // null result.
                try
                {
                    remoteMediaFiles = await _serviceLocator.GetInstance<Services.PubMedia.IPubMediaLibraryQueries>().Query(
                        query: multimedia,
                        interactions,
                        CreateStreamOverCellularGuard(interactions)
                    );
                }
                catch
                {
                    await interactions.Inform.Handle(InformDialog.FileNotAvailable);
                    return null;
                }
            }

            // An empty result returns null without informing the user, unlike the lookup failures
            // above.
            if (!remoteMediaFiles.Any())
            {
                return null;
            }
            // The first media file's title names the player.
            var title = remoteMediaFiles.First().Title;

            // In the catalog branch multimedia is still null when this factory eventually runs.
            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => CreateParagraphMarkers(multimedia, refPublication));

            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // Only the dictionary's keys, the marker view models, reach the player; the paragraph
            // markers they map to are not used here.
            var streamingMedia = playerViewModelGenerator.CreateForStreamingMedia(remoteMediaFiles, refPublication, extract, title, () => markers.Value.Keys);

            // The callback lets the player open a playlist picker for this streaming media on
            // demand.
            var playerViewModel = await playerViewModelGenerator.CreateSingleDocumentPlayer(streamingMedia, async () =>
                    SelectPlaylist(streamingMedia, _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>())
                );

            return playerViewModel;
        }

        /// <summary>
        /// Accepts only multimedia that is not a document reference; document references must go
        /// through FromInstalledPublicationDocument.
        /// </summary>
        public async Task<IPlayerViewModel> FromInstalledPublicationMultimedia(Multimedia multimedia, Meps.JWPub.IPublication sourcePublication, IDialogInteractionViewModel interactions)
        {
            if (multimedia is null)
            {
                throw new ArgumentNullException(nameof(multimedia));
            }

            if (interactions is null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            if (multimedia.CategoryType != PublicationCategoryType.AllPublications)
            {
                throw new ArgumentException($"Multimedia must not be a document reference, instead use {nameof(FromInstalledPublicationDocument)}.", nameof(multimedia));
            }

            // Unlike the extract path, query exceptions are not caught here and reach the caller.
            var remoteMediaFiles = await _serviceLocator.GetInstance<Services.PubMedia.IPubMediaLibraryQueries>().Query(multimedia, interactions, CreateStreamOverCellularGuard(interactions));

            if (!remoteMediaFiles.Any())
            {
                return null;
            }

            var markers = new Lazy<IEnumerable<IMediaMarkerViewModel>>(() => CreateMarkers(multimedia));
            // A label of "   " or null falls back to the first media file's title; a label such as
            // "Song 5" is used as given.
            var label = string.IsNullOrWhiteSpace(multimedia.Label) ? remoteMediaFiles.First().Title : multimedia.Label;
            var playerViewModelGenerator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            // This overload takes the multimedia entry itself and is awaited, whereas the extract
            // path passes the publication and extract.
            var streamingMedia = await playerViewModelGenerator.CreateForStreamingMedia(remoteMediaFiles, multimedia, label, () => markers.Value);

            var playerViewModel = await playerViewModelGenerator.CreateSingleDocumentPlayer(streamingMedia, async () =>
                SelectPlaylist(streamingMedia, _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>())
                );

            return playerViewModel;
        }
    }
}
