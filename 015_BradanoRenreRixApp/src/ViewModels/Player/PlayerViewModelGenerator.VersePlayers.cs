/*
 * Builds player view models for Bible chapter audio and for publication document media. Each
 * CreateForBibleVerseAsync overload resolves a chapter location and a language and queries remote
 * pub-media files for them. It then obtains verse markers and passes everything to
 * CreateForStreamingMedia, wrapped by CreateSingleDocumentPlayer, on the generator resolved from
 * the service locator. A null result means nothing could be played, and missing markers also raise
 * an inform dialog. CreateForLocalDocumentMediaAsync chooses a local player when the publication
 * has a media card for the document and a streaming player otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Extensions;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
		/// <summary>
		/// The caller supplies the verse markers here, so they can be checked before any media
		/// query is made.
		/// </summary>
		private async Task<IPlayerViewModel> CreateForBibleVerseAsync(
			Bradano.RenreRix.Meps.JWPub.IBible bible,
			Bradano.Meps.MepsUnit.Entity.ChapterLocation chapterLocation,
			IEnumerable<JwpubVerseMarkerViewModel> verseMarkers,
			IDialogInteractionViewModel interactions)
		{
			if (bible == null) { throw new ArgumentNullException(nameof(bible)); }
			if (chapterLocation == null) { throw new ArgumentNullException(nameof(chapterLocation)); }
			if (verseMarkers == null) { throw new ArgumentNullException(nameof(verseMarkers)); }

			// With no markers the method informs the user and returns null before any lookup or
			// network query runs.
			if (!verseMarkers.Any())
			{
				await interactions.Inform.Handle(InformDialog.BibleChapterMarkersUnavailable);
				return null;
			}

			// Of this key, only its MepsLanguage is read below, to resolve the language id.
			var mediaKey = new MediaKey.Builder
			{
				MepsLanguage = bible.PublicationKey.MepsLanguage,
				KeySymbol = bible.PublicationKey.KeySymbol,
				BookNumber = chapterLocation.BookNumber,
				MediaType = MediaType.CHAPTER_AUDIO,
				Track = chapterLocation.ChapterNumber
			};

			// The multimedia segment found in the Bible supplies the chapter title shown by the
			// player.
			var mediaSegment = bible.FindMultimediaForBibleChapter(chapterLocation, MajorMediaType.Audio);

			var language = _serviceLocator
				.GetInstance<IMepsUnit>()
				.GetLanguage(mediaKey.MepsLanguage).Id;

			// Remote files are queried by chapter location and language id. The guard passed in is
			// built from the same interactions used for the query's dialogs.
			var remoteMediaFiles = await _serviceLocator
				.GetInstance<IPubMediaLibraryQueries>()
				.Query(
					location: chapterLocation,
					languageId: (int)language,
					interactions: interactions,
					streamOverCellularGuard: CreateStreamOverCellularGuard(interactions));

			// An empty result returns null without a dialog, unlike the missing-markers case.
			if (!remoteMediaFiles.Any())
			{
				return null;
			}

			// The generator comes from the locator rather than this instance, so the calls go
			// through whatever IPlayerViewModelGenerator is registered.
			var generator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

			// The markers factory returns the same captured sequence each time it is called. The
			// playlist selector is only created when its factory is invoked.
			return await generator.CreateSingleDocumentPlayer(
				generator.CreateForStreamingMedia(
					mediaFiles: remoteMediaFiles,
					bible: bible,
					location: chapterLocation,
					chapterTitle: mediaSegment.Label,
					markersFactory: () => verseMarkers,
					startPosition: null),
				() => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().Create());
		}

		/// <summary>
		/// Builds a player from a finder link and a catalog Bible, taking the language from the
		/// catalog publication's MEPS language id.
		/// </summary>
		public async Task<IPlayerViewModel> CreateForBibleVerseAsync(
			BibleFinderLink link,
			ICatalogBible bible,
			IDialogInteractionViewModel interactions)
		{
			var mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();

			var language = mepsUnit
				.GetLanguage((int)bible.Publication.MepsLanguageId).Id;

			// Uses the first Bible info. Both First calls throw InvalidOperationException when the
			// list is empty or no chapter number matches the link.
			var chapterLocation = mepsUnit
				.GetBibleBook(link.BookNumber, mepsUnit.GetBibleInfos().First(), language)
				.Chapters
				.First(c => c.DocumentReference.ChapterNumber == link.VerseLocation.ChapterNumber);

			var remoteMediaFiles = await _serviceLocator
				.GetInstance<IPubMediaLibraryQueries>()
				.Query(
					location: chapterLocation,
					languageId: (int)language,
					interactions: interactions,
					streamOverCellularGuard: CreateStreamOverCellularGuard(interactions));

			if (!remoteMediaFiles.Any()) {
				return null;
			}

			// Markers are derived from the fetched files and the link, so they can only be checked
			// after the media query succeeds.
			var verseMarkers = _serviceLocator
				.GetInstance<IMediaMarkerViewModelGenerator>()
				.GetMediaMarkerViewModels(
				mediaFiles: remoteMediaFiles,
				verseLocation: link);

			if (!verseMarkers.Any()) {
				await interactions.Inform.Handle(InformDialog.BibleChapterMarkersUnavailable);
				return null;
			}

			var generator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

			// The title comes from the first remote file, which the Any check above guarantees
			// exists.
			return await generator.CreateSingleDocumentPlayer(
				generator.CreateForStreamingMedia(
					mediaFiles: remoteMediaFiles,
					chapterLocation: chapterLocation,
					languageId: language,
					chapterTitle: remoteMediaFiles.First().Title,
					markersFactory: () => verseMarkers,
					startPosition: null),
				() => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().Create());
		}

		/// <summary>
		/// Uses the chapter location carried by the citation and the language given by the caller,
		/// with no MEPS lookups.
		/// </summary>
		public async Task<IPlayerViewModel> CreateForBibleVerseAsync(
			BibleChapterCitation chapterCitation,
			LanguageId language,
			IDialogInteractionViewModel interactions)
		{
			if (chapterCitation == null) { throw new ArgumentNullException(nameof(chapterCitation)); }
			if (interactions == null) { throw new ArgumentNullException(nameof(interactions)); }

			var remoteMediaFiles = await _serviceLocator
				.GetInstance<IPubMediaLibraryQueries>()
				.Query(
					location: chapterCitation.ChapterLocation,
					languageId: (int)language,
					interactions: interactions,
					streamOverCellularGuard: CreateStreamOverCellularGuard(interactions));

			if (!remoteMediaFiles.Any())
			{
				return null;
			}

			// Unlike the link overload, markers here are matched against the citation.
			var verseMarkers = _serviceLocator
				.GetInstance<IMediaMarkerViewModelGenerator>()
				.GetVerseMarkers(remoteMediaFiles, chapterCitation);

			if (!verseMarkers.Any()) {
				await interactions.Inform.Handle(InformDialog.BibleChapterMarkersUnavailable);
				return null;
			}

			var generator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

			return await generator.CreateSingleDocumentPlayer(
				generator.CreateForStreamingMedia(
					mediaFiles: remoteMediaFiles,
					chapterLocation: chapterCitation.ChapterLocation,
					languageId: language,
					chapterTitle: remoteMediaFiles.First().Title,
					markersFactory: () => verseMarkers,
					startPosition: null),
				() => _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().Create());
		}

        /// <summary>
        /// Finds the publication's non-interactive multimedia document whose DocumentId equals the
        /// link's and whose file path is not blank or whitespace.
        /// </summary>
        public async Task<IPlayerViewModel> CreateForLocalDocumentMediaAsync(
            IPublication targetPublication,
            DocumentFinderLink link,
            IDialogInteractionViewModel interactions)
        {
            if (targetPublication == null) { throw new ArgumentNullException(nameof(targetPublication)); }
            if (link == null) { throw new ArgumentNullException(nameof(link)); }
            if (interactions == null) { throw new ArgumentNullException(nameof(interactions)); }

            var doc = targetPublication.GetMultimediaDocuments(MultimediaCategory.NON_INTERACTIVE_MEDIA)
                .FirstOrDefault(gm => !string.IsNullOrWhiteSpace(gm.Value.FilePath) && gm.Value.DocumentId == link.MepsDocumentId);

			// When no entry matches, FirstOrDefault yields the default pair whose Key and Value
			// are null, and the check below catches that case.
			var document = doc.Key;
			var mediaDocument = doc.Value;

			if (document == null || mediaDocument == null)
			{
				await interactions.Inform.Handle(InformDialog.DocumentMediaUnavailable);
				return null;
			}

			_serviceLocator.GetInstance<IPlayerViewModelGenerator>();

			// A media card found for the document leads to a local player. Without a card, the
			// method falls through to streaming.
			var card = await _serviceLocator.GetInstance<IMediaCollection>().FindMediaCard(targetPublication, link.MepsDocumentId);

			if (card != null) {
				return await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateLocalDocumentPlayer(
					targetPublication: targetPublication,
					card: card,
					document: document, 
					mediaDocument: mediaDocument,
					markersFactory: () => CreateDocumentMarkers(targetPublication, document));
			}

			// Both branches build the document markers lazily from the same publication and
			// document.
			return await CreateStreamingDocumentPlayer(
				targetPublication: targetPublication,
				document: document, 
				interactions: interactions,
				markersFactory: () => CreateDocumentMarkers(targetPublication, document));
        }
	}
}
