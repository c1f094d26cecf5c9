/*
 * Builds view models for the video markers found in publication documents and Bible chapters,
 * along with the reference entries those markers list and the players those entries open. Each
 * public overload takes a document, a Bible chapter, an extract or an internal link and fetches
 * its marker lookup. It hands that lookup to one of two ConvertToViewModels overloads with a
 * predicate that says which paragraphs or verses fall inside the reference. Every marker view
 * model gets a lazy loader that gathers internal-link, Bible-citation, extract and multimedia
 * references when it runs. Each reference carries a callback that builds a player, preferring
 * installed media over remote sources, and then sets a focus window with SetPlayerFocus. In the
 * paragraph path, the loaders share state so that a location's references load once and images can
 * move to a sibling marker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Validation;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.References;
using Bradano.Meps.Jwpub.Data.Query;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using IMepsUnit = Bradano.RenreRix.Meps.Unit.IMepsUnit;
using JwpubExtractReference = Bradano.Meps.Jwpub.Entity.Extract;
using MultimediaItem = Bradano.Meps.Jwpub.Entity.Multimedia;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
	/// <summary>
	/// Generates media marker view models from publication references.
	/// </summary>
	public sealed class MediaMarkerViewModelGenerator
		: IMediaMarkerViewModelGenerator, IGatekeeperClient
	{
		/// <summary>
		/// Every dependency below is set once in the constructor and never reassigned, so one
		/// instance reuses the same services for all markers and players it creates.
		/// </summary>
		readonly IMepsUnit _mepsUnit;
		readonly ICatalogService _catalogService;
		readonly IPublicationCollection _publicationCollection;
		readonly IMediaCollection _mediaCollection;
		readonly IEventAggregator _eventAggregator;
		readonly IConnectivity _connectivity;
		readonly ISettings _settings;
		readonly IPubMediaClient _pubMediaClient;
		readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
		readonly IPlaylistItemAdder _playlistItemAdder;

		/// <summary>
		/// Any argument left null is resolved from ServiceLocator.Current during construction, so
		/// the locator must be configured before this runs unless every dependency is passed in.
		/// </summary>
		public MediaMarkerViewModelGenerator(
			IMepsUnit? mepsUnit = null,
			ICatalogService? catalogService = null,
			IPublicationCollection? publicationCollection = null,
			IEventAggregator? eventAggregator = null,
			IConnectivity? connectivity = null,
			ISettings? settings = null,
			IMediaCollection? mediaCollection = null,
			IPubMediaClient? pubMediaClient = null,
			IPlaylistSelectorViewModelGenerator? playlistSelectorGenerator = null,
			IPlaylistItemAdder? playlistItemAdder = null)
		{
			_mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
			_catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
			_publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
			_mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
			_eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
			_connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
			_settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
			_pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
			_playlistSelectorGenerator = playlistSelectorGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistSelectorViewModelGenerator>();
			_playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();
		}

		public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(
			Document document,
			IPublication publication)
		{
			Requires.NotNull(publication, nameof(publication));
			Requires.NotNull(document, nameof(document));

			// The predicate always returns true, so every marker in the document counts as inside
			// the reference when OrderAndFocus is applied.
			return ConvertToViewModels(publication, publication.GetMediaMarkers(document), (_, __) => true);
		}

		public IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(
			ChapterLocation chapterLocation,
			IBible bible)
		{
			// Matches the chapter's book against the books that have videos by comparing integer
			// values; the result selects which book's markers are read for the chapter.
			BibleBookNumber bibleBook = bible.BooksWithVideos.FirstOrDefault(
				book => (int)book == (int)chapterLocation.BookNumber);

			// Every verse marker of the chapter is treated as included, as with the whole-document
			// overload.
			return ConvertToViewModels(
				bible,
				bible.GetMediaMarkers(bibleBook, (uint)(int)chapterLocation.ChapterNumber),
				_ => true);
		}

		public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(
			JwpubExtractReference extract,
			IPublication targetPub)
		{
			// Only markers on paragraphs that the extract itself references are flagged as
			// included; the rest of the target document's markers are still returned.
			return ConvertToViewModels(
				targetPub,
				targetPub.GetMediaMarkers(targetPub.GetDocument(extract.RefMepsDocumentId)),
				(docId, paragraph) => extract.IncludesReference(docId, paragraph));
		}

		public IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(
			InternalLink link,
			IPublication publication)
		{
			// Same as the extract overload, but the document and the inclusion test come from the
			// internal link.
			return ConvertToViewModels(
				publication,
				publication.GetMediaMarkers(publication.GetDocument(link.MepsDocumentId)),
				(docId, paragraph) => link.IncludesReference(docId, paragraph));
		}

		/// <summary>
		/// Runs inside a marker's lazy loader. The synchronous references come first in a fixed
		/// order of internal links, Bible citations and extracts, and the multimedia references
		/// follow after the catalog has been awaited.
		/// </summary>
		async Task<IEnumerable<IMediaMarkerViewModel>> GetReferenceViewModelsAsync(VideoMarker marker, IPublication publication)
		{
			IEnumerable<MediaReferenceMarkerViewModel> links =
				GetInternalLinkReferences(publication, marker)
				.Concat(GetBibleCitationReferences(publication, marker))
				.Concat(GetExtractReferences(publication, marker));

			IEnumerable<MediaReferenceMarkerViewModel> mediaReferences =
				await GetMultimediaReferencesAsync(publication, marker);

			return links.Concat(mediaReferences);
		}

		/// <summary>
		/// Builds verse markers for a cited verse range inside one chapter. It returns an empty
		/// sequence when the book cannot be resolved or when no marker verse overlaps the range,
		/// and CreateInstalledBiblePlayerViewModelAsync treats that case as an unavailable verse.
		/// </summary>
		IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(
			ChapterLocation location,
			int citationFirstVerseId,
			int citationLastVerseId,
			IBible bible)
		{
			BibleBookNumber? booksNumber = bible.ResolveBookNumber(location.BookNumber);
			if (booksNumber is { } bookNumber)
			{
				IReadOnlyDictionary<BibleVerseId, VideoMarker> referenceLookup =
					bible.GetMediaMarkers(bookNumber, (uint)(int)location.ChapterNumber);

				// Keeps only the marker verses that fall within the citation's first and last
				// verse ids; those verses become the included set passed to ConvertToViewModels.
				IEnumerable<BibleVerseId> includedVerses = referenceLookup.Keys.Where(
						verseId => verseId.IncludesReference(citationFirstVerseId, citationLastVerseId));

				return includedVerses.Any()
					? ConvertToViewModels(bible, referenceLookup, verseId => includedVerses.Contains(verseId))
					: Enumerable.Empty<JwpubVerseMarkerViewModel>();
			}
			else
			{
				return Enumerable.Empty<JwpubVerseMarkerViewModel>();
			}
		}

		/// <summary>
		/// Turns a document's paragraph markers into view models in start-time order and flags each
		/// one that touches a paragraph accepted by isIncludedInReference. The local loader factory
		/// shares loadedReferenceLocations and movedImages across all markers of this call.
		/// </summary>
		IEnumerable<JwpubParagraphMarkerViewModel> ConvertToViewModels(
			IPublication publication,
			DocumentVideoMarkerLookup markerLookup,
			Func<MepsDocumentId, ParagraphIndex, bool> isIncludedInReference)
		{
			// Flattens document to paragraph to marker into single entries and groups them by
			// VideoMarkerId. For example, marker 7 listed under paragraphs 3 and 4 of document 100
			// becomes the entry 7 with that marker and a map of 100 to [3, 4].
			Dictionary<int, (VideoMarker Marker, Dictionary<MepsDocumentId, IEnumerable<ParagraphIndex>> Paragraphs)> paragraphsByMarker =
				markerLookup.SelectMany(
						docIdWithMarkers => docIdWithMarkers.Value.SelectMany(
							paragraphWithMarkers => paragraphWithMarkers.Value.Select(
								marker => new
								{
									MepsDocumentId = docIdWithMarkers.Key,
									ParagraphIndex = paragraphWithMarkers.Key,
									Marker = marker
								})))
					.GroupBy(entry => entry.Marker.VideoMarkerId)
					.ToDictionary(
						entry => entry.Key, // VideoMarkerId
						entry => (
							Marker: entry.First().Marker,
							Paragraphs: entry.GroupBy(docIdPara => docIdPara.MepsDocumentId, docIdPara => docIdPara.ParagraphIndex)
								.ToDictionary(
									docIdGroup => docIdGroup.Key,
									docIdGroup => docIdGroup.AsEnumerable())));

			// Videos can appear twice, but should have the same reference regardless.
			HashSet<(MepsDocumentId MepsDocumentId, ParagraphIndex ParagraphIndex)> loadedReferenceLocations = new();

			// Image references taken from one marker and handed to a sibling, keyed by the
			// sibling's VideoMarkerId. Loaders created for the sibling read this map only when
			// they are invoked.
			Dictionary<int, IEnumerable<IMediaMarkerViewModel>> movedImages = new();

			// Markers are created in StartTimeTicks order, so loader factories also run in that
			// order. The earliest marker at a location therefore claims it in
			// loadedReferenceLocations. Each value is true when any of the marker's paragraphs
			// passes the inclusion predicate.
			Dictionary<JwpubParagraphMarkerViewModel, bool> markerViewModels = paragraphsByMarker
				.OrderBy(entry => entry.Value.Marker.StartTimeTicks)
				.ToDictionary(
					markerEntry => new JwpubParagraphMarkerViewModel(markerEntry.Value.Paragraphs,
						MediaMarkerViewModel.FromJwpubMarker(markerEntry.Value.Marker, GetReferenceViewModelsLoader(markerEntry.Value.Marker))),
					markerEntry => paragraphsByMarker[markerEntry.Key].Paragraphs
						.Any(docIdGroup => docIdGroup.Value
							.Any(paragraph => isIncludedInReference(docIdGroup.Key, paragraph))));

			// OrderAndFocus receives each marker view model paired with its inclusion flag; the
			// paragraph view models returned below wrap those same marker instances.
			markerViewModels
				.ToDictionary(IMediaMarkerViewModel (entry) => entry.Key.Marker, entry => entry.Value)
				.OrderAndFocus();

			return markerViewModels.Keys;

			// Chooses the reference loader for one marker. When any of its locations was already
			// claimed by an earlier marker, it gets a loader that yields only images moved to it;
			// otherwise it claims its locations and gets the full loader.
			Func<Task<IEnumerable<IMediaMarkerViewModel>>> GetReferenceViewModelsLoader(VideoMarker marker)
			{
				IEnumerable<(MepsDocumentId MepsDocumentId, ParagraphIndex ParagraphIndex)> markerReferenceLocations =
					paragraphsByMarker[marker.VideoMarkerId].Paragraphs
						.SelectMany(entry => entry.Value.Select(paragraph => (entry.Key, paragraph)));

				if (markerReferenceLocations.Any(location => loadedReferenceLocations.Contains(location)))
					return () => Task.FromResult(movedImages.TryGetValue(marker.VideoMarkerId, out var images) ? images : Enumerable.Empty<IMediaMarkerViewModel>());

				loadedReferenceLocations.UnionWith(markerReferenceLocations);

				return async () =>
				{
					List<IMediaMarkerViewModel> references = (await GetReferenceViewModelsAsync(marker, publication)).ToList();

					// Recomputes the marker's document and paragraph pairs to test whether the
					// marker sits at exactly one location.
					List<(MepsDocumentId DocId, ParagraphIndex Paragraph)> locations = paragraphsByMarker[marker.VideoMarkerId].Paragraphs
							.SelectMany(entry => entry.Value.Select(paragraph => (entry.Key, paragraph))).ToList();

					// Images move only when the marker has a single location. Example: paragraph 5
					// of document 100 lists markers [A, B]. A's loader finds two image references,
					// stores them under B's id and drops them from A's list. B's loader, which
					// returned early because the location was already claimed, then yields those
					// two images.
					if (locations.Count == 1)
					{
						(MepsDocumentId docId, ParagraphIndex paragraph) = locations.Single();

						var imageReferenceViewModels = references.Where(reference => reference.ReferenceType == MediaReferenceType.Image).ToList();
						var siblingMarkers = markerLookup[docId][paragraph];
						// Takes the last marker in that paragraph's list whose id differs from
						// this marker's. When no such marker exists or there are no image
						// references, nothing moves and all references stay with this marker.
						VideoMarker? firstSibling = siblingMarkers.LastOrDefault(siblingMarker => siblingMarker.VideoMarkerId != marker.VideoMarkerId);
						if (firstSibling is not null && imageReferenceViewModels.Any())
						{
							movedImages[firstSibling.VideoMarkerId] = imageReferenceViewModels;
							references = references.Except(imageReferenceViewModels).ToList();
						}
					}

					return references;
				};
			}
		}

		/// <summary>
		/// Builds verse marker view models for a Bible chapter. Each marker's loader resolves only
		/// Bible citation references, and the verse id for each result is looked up again from
		/// markerToVerseId after OrderAndFocus has ordered the markers.
		/// </summary>
		IEnumerable<JwpubVerseMarkerViewModel> ConvertToViewModels(
			IBible bible,
			IReadOnlyDictionary<BibleVerseId, VideoMarker> videoMarkers,
			Func<BibleVerseId, bool> isIncludedInReference)
		{
			// The marker view model becomes the dictionary key. Its loader wraps the local
			// GetBibleCitationReferences, which runs only when the loader is invoked.
			Dictionary<IMediaMarkerViewModel, BibleVerseId> markerToVerseId = videoMarkers.ToDictionary(
				IMediaMarkerViewModel (marker) => MediaMarkerViewModel.FromJwpubMarker(marker.Value, getReferenceViewModelsAsync: () => Task.FromResult(GetBibleCitationReferences(marker.Value))),
				entry => entry.Key);

			return markerToVerseId
				.ToDictionary(
					entry => entry.Key,
					entry => isIncludedInReference(entry.Value))
				.OrderAndFocus()
				.Select(marker => new JwpubVerseMarkerViewModel(markerToVerseId[marker], marker));

			IEnumerable<IMediaMarkerViewModel> GetBibleCitationReferences(VideoMarker marker)
			{
				IEnumerable<BibleCitation> citations = bible.GetReferencedBibleCitations(marker);

				// The language comes from the Bible's own language, and it selects the clue data
				// used to format verse labels.
				Language language = _mepsUnit.GetLanguage(bible.PublicationKey.MepsLanguage);
				BibleInfo bibleInfo = bible.BibleInfoForCitations;
				BibleCluesInfo bibleClues = _mepsUnit.GetBibleCluesInfo(bibleInfo, language.Id);

				// Citations that resolve to no chapters yield null and are dropped here; every
				// other citation adds one reference per chapter it spans.
				List<MediaReferenceMarkerViewModel> markerVms = citations.Select(GetMarkerVms)
					.Where(markerVm => markerVm is not null)
					.SelectMany(markerVm => markerVm!)
					.ToList();

				return markerVms;

				IEnumerable<MediaReferenceMarkerViewModel>? GetMarkerVms(BibleCitation citation)
				{
					List<BibleChapterCitation> chapterCitations = _mepsUnit.GetBibleChapterCitations(
							bibleInfo, language.Id, (int)citation.FirstBibleVerseId, (int)citation.LastBibleVerseId)
						.ToList();

					// An empty chapter list means the citation cannot be formatted, so the caller
					// filters this citation out.
					if (!chapterCitations.Any()) return null;

					Func<BibleChapterCitation, (int? FirstVerse, int? LastVerse)> getVerseIds;
					// A citation within one chapter reuses its own verse ids. A citation spanning
					// chapters resolves each chapter's first and last verse separately; either can
					// be null if GetVerseId finds nothing, and the player then shows
					// VerseUnavailable if either is null.
					if (chapterCitations.Count == 1)
					{
						// A single-chapter citation passes its original first and last verse ids
						// straight through.
						getVerseIds = (_) => new((int)citation.FirstBibleVerseId, (int)citation.LastBibleVerseId);
					}
					else
					{
						// For a citation spanning chapters, each chapter's first and last verse
						// numbers are resolved to ids in this Bible when the reference is opened,
						// not when the list is built.
						getVerseIds = (chapterCitation) =>
						{
							VerseId? firstVerseId = _mepsUnit.GetVerseId(bibleInfo,
								chapterCitation.ChapterLocation.BookNumber,
								chapterCitation.ChapterLocation.ChapterNumber,
								(int)chapterCitation.FirstVerseNumber);

							VerseId? lastVerseId = _mepsUnit.GetVerseId(bibleInfo,
								chapterCitation.ChapterLocation.BookNumber,
								chapterCitation.ChapterLocation.ChapterNumber,
								(int)chapterCitation.LastVerseNumber);

							return (firstVerseId is { } firstId ? (int)firstId : null,
									lastVerseId is { } lastId ? (int)lastId : null);
						};
					}

					// Each chapter becomes its own labelled reference. Opening one resolves its
					// verse ids and builds an installed-Bible player, which reports
					// VerseUnavailable when either id is null.
					return chapterCitations.Select(chapterCitation => MediaReferenceMarkerViewModel.ForVideoReference(
						chapterCitation.FormatVerseLocation(bibleClues, ReferenceFormatting.BookNameFormat.Short),
						bakedInMultimedia: null,
						getInteractionViewModel: async interactions =>
						{
							(int? firstVerse, int? lastVerse) = getVerseIds(chapterCitation);

							return await CreateInstalledBiblePlayerViewModelAsync(
								bible, chapterCitation.ChapterLocation, firstVerse, lastVerse, interactions);
						}));
				}
			}
		}

		/// <summary>
		/// Collects image and video references that the marker points to. The catalog is awaited
		/// first because it supplies video titles.
		/// </summary>
		async Task<IEnumerable<MediaReferenceMarkerViewModel>> GetMultimediaReferencesAsync(
			IPublication publication, VideoMarker marker)
		{
			var catalog = await _catalogService.GetCatalogAsync();

			MajorMediaType[] majorTypeFilter =
			{
				MajorMediaType.Video,
				MajorMediaType.Image
			};

			// Excludes the marker's own multimedia, anything other than video or image, and items
			// with SuppressZoom set.
			return publication.GetReferencedMultimedia(marker)
				.Where(media => media.MultimediaId != marker.MultimediaId)
				.Where(media => majorTypeFilter.Contains(media.MultimediaType.MajorType))
				.Where(media => !media.SuppressZoom)
				.Select(media => (media, media.MultimediaType.MajorType == MajorMediaType.Video
					? ReferenceFormatting.GetVideoTitle(media, catalog)
					: media.Caption))
				.Where(mediaWithLabel => mediaWithLabel.media.MultimediaType.MajorType == MajorMediaType.Image ||
					!string.IsNullOrEmpty(mediaWithLabel.Item2))
				.Select(mediaWithLabel => mediaWithLabel.media.MultimediaType.MajorType == MajorMediaType.Image
					? MediaReferenceMarkerViewModel.ForContentImage(
						mediaWithLabel.Item2,
						publication.GetImagePath(mediaWithLabel.media),
						_playlistSelectorGenerator,
						_playlistItemAdder)
					: MediaReferenceMarkerViewModel.ForVideoReference(
						mediaWithLabel.Item2,
						bakedInMultimedia: GetPathToLinkedMultimedia(publication, mediaWithLabel.media),
						getInteractionViewModel: interactions => CreatePlayerViewModelAsync(
								mediaWithLabel.media, publication.BibleInfoForCitations, interactions)));
		}

		/// <summary>
		/// Each extract becomes a reference labelled with its location; the player is created only
		/// when the user opens it.
		/// </summary>
		IEnumerable<MediaReferenceMarkerViewModel> GetExtractReferences(IPublication publication, VideoMarker marker)
		{
			return publication.GetReferencedExtracts(marker)
				.Select(extract => MediaReferenceMarkerViewModel.ForVideoReference(
					ReferenceFormatting.ExtractLocationLabel(extract),
					bakedInMultimedia: null,
					getInteractionViewModel: (interactions) => CreatePlayerViewModelAsync(
						publication, extract, interactions)));
		}

		/// <summary>
		/// Same as extracts, but for internal links, which open a player through the internal-link
		/// overload of CreatePlayerViewModelAsync.
		/// </summary>
		IEnumerable<MediaReferenceMarkerViewModel> GetInternalLinkReferences(IPublication publication, VideoMarker marker)
		{
			return publication.GetReferencedInternalLinks(marker)
				.Select(link => MediaReferenceMarkerViewModel.ForVideoReference(
					ReferenceFormatting.ExtractLocationLabel(link),
					bakedInMultimedia: null,
					getInteractionViewModel: (interactions) => CreatePlayerViewModelAsync(
						publication, link, interactions)));
		}

		/// <summary>
		/// Splits each cited verse range into its chapters using the publication's citation Bible.
		/// The single-chapter flag tells CreateBiblePlayerViewModelAsync whether it may reuse the
		/// citation's own verse ids.
		/// </summary>
		IEnumerable<MediaReferenceMarkerViewModel> GetBibleCitationReferences(IPublication publication, VideoMarker sourceMarker)
		{
			Language language = _mepsUnit.GetLanguage(publication.PublicationKey.MepsLanguage);
			BibleInfo sourceBibleInfo = publication.BibleInfoForCitations;
			BibleCluesInfo bibleClues = _mepsUnit.GetBibleCluesInfo(sourceBibleInfo, language.Id);

			return publication.GetReferencedBibleCitations(sourceMarker)
				.SelectMany(citation =>
				{
					List<BibleChapterCitation> chapterCitations = _mepsUnit.GetBibleChapterCitations(
							sourceBibleInfo, language.Id, (int)citation.FirstBibleVerseId, (int)citation.LastBibleVerseId)
						.ToList();

					return chapterCitations.Select(chapterCitation => MediaReferenceMarkerViewModel.ForVideoReference(
						ReferenceFormatting.FormatVerseLocation(chapterCitation, bibleClues, ReferenceFormatting.BookNameFormat.Short),
						bakedInMultimedia: null,
						getInteractionViewModel: interactions => CreateBiblePlayerViewModelAsync(
							citation, chapterCitation, language, sourceBibleInfo, chapterCitations.Count == 1, interactions)));
				});
		}

		/// <summary>
		/// Sets the player's focus window from the start of the first focusable marker to the end
		/// of the last one. Markers that are unfocused or are references do not count. When none
		/// remain, the player is left unchanged.
		/// </summary>
		void SetPlayerFocus(IPlayerViewModel player, IEnumerable<IMediaMarkerViewModel> markers)
		{
			List<IMediaMarkerViewModel> focusableMarkers =
				markers.Where(marker => !marker.IsUnfocused && marker.ReferenceType == null).ToList();

			if (!focusableMarkers.Any())
				return;

			// Unfortunately we can't be 100% certain as to when to end the focus playback.
			// We don't know when the last paragraph associated with a marker ends, but
			// the video editor should have added some padding at the end of the last segment
			// which is longer than the end fade duration, in most cases.

			// Of course, all the markers that would associated with a given paragraph could
			// just as well have been zoomed out. In such a case we may start the focused playback
			// at the wrong time.

			IMediaMarkerViewModel lastFocusableMarker = focusableMarkers.Last();
			TimeSpan defaultEndFade = TimeSpan.FromMilliseconds(150);
			// Falls back to 150 ms when the last marker has no end transition. Example: a last
			// marker starting at 10 s with a 5 s duration and a zero transition gives a focus end
			// of 14.85 s.
			TimeSpan endFade = lastFocusableMarker.EndTransitionDuration == TimeSpan.Zero
				? defaultEndFade
				: lastFocusableMarker.EndTransitionDuration;

			player.SetFocusPlayback(focusableMarkers.First().Start,
				lastFocusableMarker.Start + lastFocusableMarker.Duration - endFade);
		}

		async Task<IPlayerViewModel?> CreatePlayerViewModelAsync(
			MultimediaItem multimedia, BibleInfo bibleInfo, IDialogInteractionViewModel interactions)
		{
			// The key comes from the multimedia item, and Track is set to -1 whenever the item has
			// a document id.
			MediaKey.Builder mediaKeyBuilder = multimedia.GetMediaKeyBuilder();
			if (multimedia.MepsDocumentId is not null)
				mediaKeyBuilder.Track = -1;

			// Uses the first installed media card for the key when one exists; otherwise it builds
			// a player from the remote multimedia reference.
			IMediaCard? media = (await _mediaCollection.GetMediaCardsAsync(new MediaKey[] { mediaKeyBuilder })).FirstOrDefault();
			IPlayerViewModel player = media is not null
				? await PlayerViewModel.FromInstalledMediatorMediaAsync(media,
					_eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder)
				: await PlayerViewModel.FromRemoteMultimediaReferenceAsync(
					multimedia, _mepsUnit, _pubMediaClient, interactions, _connectivity, _eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder);

			TimeSpan startOfArticle = TimeSpan.FromMilliseconds(250);
			// The focus runs from the player's start time to 250 ms before the current item's
			// duration.
			player.SetFocusPlayback(player.StartTime, player.CurrentItem.Duration - startOfArticle);
			return player;
		}

		async Task<IPlayerViewModel?> CreatePlayerViewModelAsync(IPublication sourcePublication,
			JwpubExtractReference extract, IDialogInteractionViewModel interactions)
		{
			// Only a locally held publication in the same language as the source publication is
			// used for the extract's document.
			IPublicationCard? card = (await _publicationCollection.GetPublicationCardsContainingDocumentAsync((int)extract.RefMepsDocumentId))
				.FirstOrDefault(card => card.PublicationKey.MepsLanguage == sourcePublication.PublicationKey.MepsLanguage);

			IPlayerViewModel? player;
			if (card is not null)
			{
				IPublication targetPub = await _publicationCollection.OpenPublicationAsync(card.PublicationKey);

				MediaKey? mediaKey = targetPub.GetMediaKey((int)extract.RefMepsDocumentId, MediaType.Audio);

				// Without an audio media key for the document, no player can be built, so the
				// method returns null.
				if (mediaKey is null) return null;

				IMediaCard? media = (await _mediaCollection.GetMediaCardsAsync(new[] { mediaKey })).FirstOrDefault();

				// Installed audio plays from the media card; otherwise the installed publication
				// is combined with remote media sources.
				player = media is not null
					? await PlayerViewModel.FromInstalledExtractAsync(targetPub, media, extract, this,
						_eventAggregator, _settings,
						_playlistSelectorGenerator,
						_playlistItemAdder)
					: await PlayerViewModel.FromInstalledExtractAsync(targetPub, extract, this,
						_mepsUnit, _pubMediaClient, interactions, _connectivity, _eventAggregator, _settings,
						_playlistSelectorGenerator,
						_playlistItemAdder);
			}
			else
			{
				// When no matching publication is installed, the remote extract player resolves
				// the referenced publication through the catalog.
				ICatalog catalog = await _catalogService.GetCatalogAsync();

				player = await PlayerViewModel.FromRemoteExtractAsync(extract,
					sourcePublication.GetRefPublication(extract), catalog,
					_mepsUnit, _pubMediaClient, interactions, _connectivity, _eventAggregator, _settings, _playlistSelectorGenerator, _playlistItemAdder);
			}

			if (player is null) return null;

			// Put player focus at the beginning of the article.
			if (extract.RefBeginParagraphOrdinal is { })
			{
				// Need the player to have media before making focus marker viewmodels
				await player.MarkersViewModel.TryLoadingAsync();

				// The markers must be loaded before focusing, because SetPlayerFocus reads
				// ChildViewModels, and focus is set only when the extract names a beginning
				// paragraph.
				SetPlayerFocus(player, player.MarkersViewModel.ChildViewModels);
			}

			return player;
		}

		async Task<IPlayerViewModel?> CreatePlayerViewModelAsync(
			IPublication sourcePublication, InternalLink link, IDialogInteractionViewModel interactions)
		{
			// Builds the linked document's paragraph markers, flagged by the link, so their
			// markers can set the focus window after the player is created.
			DocumentVideoMarkerLookup markerLookup = sourcePublication.GetMediaMarkers(sourcePublication.GetDocument(link.MepsDocumentId));
			IEnumerable<JwpubParagraphMarkerViewModel> markerViewModels =
				ConvertToViewModels(sourcePublication, markerLookup,
					(docId, paragraph) => link.IncludesReference(docId, paragraph));
			Document linkedDocument = sourcePublication.GetDocument(link.MepsDocumentId);
			MultimediaItem? multimedia = sourcePublication.FindMultimediaForDocument(linkedDocument, MajorMediaType.Video);
			MediaKey? mediaKey = sourcePublication.GetMediaKey((int)link.MepsDocumentId, MediaType.Audio);

			// An audio media key for the linked document is required; without one there is no
			// player.
			if (mediaKey is null) return null;

			IMediaCard? media = (await _mediaCollection.GetMediaCardsAsync(new[] { mediaKey }))
				.FirstOrDefault();

			// Installed audio uses the media card; otherwise the player fetches media remotely for
			// the installed publication's document.
			IPlayerViewModel? player = media is not null
				? await PlayerViewModel.FromInstalledPublicationDocumentAsync(sourcePublication,
					media, multimedia, linkedDocument, this,
					_eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder)
				: await PlayerViewModel.FromInstalledPublicationDocumentAsync(sourcePublication,
					multimedia, linkedDocument, this,
					_mepsUnit, _pubMediaClient, interactions, _connectivity, _eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder);

			if (player is null) return null;

			// Focus uses the markers built from the link above rather than the player's loaded
			// markers, so no TryLoadingAsync is needed here.
			SetPlayerFocus(player, markerViewModels.Select(vm => vm.Marker));

			return player;
		}

		async Task<IPlayerViewModel?> CreateBiblePlayerViewModelAsync(
			BibleCitation citation, BibleChapterCitation chapterCitation,
			Language citationLanguage, BibleInfo citationBibleInfo, bool isSingleChapterCitation,
			IDialogInteractionViewModel interactions)
		{
			// Opens the installed Bible in the citation's language using a fixed key symbol; a
			// null result switches to the remote chapter player.
			IBible? targetBible = await _publicationCollection.OpenBibleAsync(
				new PublicationKey((int)citationLanguage.Id, "nwt"));

			IPlayerViewModel? player;
			if (targetBible is { } bible)
			{
				BibleInfo targetBibleInfo = bible.BibleInfoForCitations;

				BookNumber citationBook = chapterCitation.ChapterLocation.BookNumber;
				ChapterNumber citationChapter = chapterCitation.ChapterLocation.ChapterNumber;

				(int? getCitationFirstVerseId, int? getCitationLastVerseId) =
					(isSingleChapterCitation && targetBibleInfo.Name == citationBibleInfo.Name)
						? ((int?)citation.FirstBibleVerseId, (int?)citation.LastBibleVerseId)
						: (_mepsUnit.GetVerseId(targetBibleInfo, citationBook, citationChapter, (int)chapterCitation.FirstVerseNumber) is {} firstVerseId ? (int)firstVerseId : null,
							_mepsUnit.GetVerseId(targetBibleInfo, citationBook, citationChapter, (int)chapterCitation.LastVerseNumber) is { } lastVerseId ? (int)lastVerseId : null);

				player = await CreateInstalledBiblePlayerViewModelAsync(
					bible, chapterCitation.ChapterLocation,
					getCitationFirstVerseId, getCitationLastVerseId, interactions);
			}
			else
			{
				// The remote path loads the player's markers before focusing, because
				// SetPlayerFocus reads ChildViewModels.
				Task<IPlayerViewModel?> playerViewModelTask = PlayerViewModel.FromRemoteBibleCitationAsync(
					chapterCitation, citationLanguage, _mepsUnit, _pubMediaClient,
					interactions, _connectivity, _eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder);

				player = await playerViewModelTask;
				if (player is null) return null;

				await player.MarkersViewModel.TryLoadingAsync();

				SetPlayerFocus(player, player.MarkersViewModel.ChildViewModels);
			}

			return player;
		}

		/// <summary>
		/// Builds an audio chapter player limited to the cited verses. The user is informed when a
		/// verse id is missing or no marker overlaps the range, while a missing chapter document
		/// returns null silently.
		/// </summary>
		async Task<IPlayerViewModel?> CreateInstalledBiblePlayerViewModelAsync(IBible targetBible,
			ChapterLocation citationChapterLocation, int? citationFirstVerseId, int? citationLastVerseId,
			IDialogInteractionViewModel interactions)
		{
			// A null id means that end of the range did not resolve, so the verse is unavailable.
			if (citationFirstVerseId == null || citationLastVerseId == null)
			{
				await interactions.Inform.Handle(InformDialog.VerseUnavailable);
				return null;
			}

			// One key serves both the chapter document lookup and the media card lookup, with the
			// chapter number used as the track.
			MediaKey.Builder chapterKey = new MediaKey.Builder
			{
				MepsLanguage = targetBible.PublicationKey.MepsLanguage,
				KeySymbol = targetBible.PublicationKey.KeySymbol,
				BookNumber = (int)citationChapterLocation.BookNumber,
				MediaType = MediaType.Audio,
				Track = (int)citationChapterLocation.ChapterNumber
			};

			Document? chapterDocument = targetBible.GetDocument(chapterKey);
			// Returns null with no dialog when the chapter document is absent or its book number
			// cannot be resolved.
			if (chapterDocument is null || targetBible.GetBookNumberForDocument(chapterDocument) is not { })
				return null;

			IEnumerable<JwpubVerseMarkerViewModel> referenceMarkers =
				GetMediaMarkerViewModels(citationChapterLocation,
					citationFirstVerseId!.Value, citationLastVerseId!.Value, targetBible);

			if (!referenceMarkers.Any())
			{
				await interactions.Inform.Handle(InformDialog.VerseUnavailable);
				return null;
			}

			IPlayerViewModel? player;
			// Installed chapter audio is preferred; otherwise the installed Bible supplies text
			// and markers while the media is fetched remotely.
			IMediaCard? media = (await _mediaCollection.GetMediaCardsAsync(new MediaKey[] { chapterKey })).FirstOrDefault();
			if (media is not null)
			{
				player = await PlayerViewModel.FromInstalledBibleChapterAsync(targetBible, media, citationChapterLocation, referenceMarkers, _mepsUnit, _eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder);
			}
			else
			{
				player = await PlayerViewModel.FromInstalledBibleAsync(targetBible, citationChapterLocation, referenceMarkers, _mepsUnit, _pubMediaClient, interactions, _connectivity, _eventAggregator, _settings,
					_playlistSelectorGenerator,
					_playlistItemAdder);
			}

			if (player is null) return null;

			// We need the players to be loaded before making MediaMarkerViewModels.
			await player.MarkersViewModel.TryLoadingAsync();

			// Focus covers the loaded markers, which the player builds from the cited verse
			// markers passed in above.
			SetPlayerFocus(player, player.MarkersViewModel.ChildViewModels);

			return player;
		}

		/// <summary>
		/// Returns the image path of the multimedia linked to the given item, or null when there is
		/// no linked item; the result feeds a video reference's bakedInMultimedia.
		/// </summary>
		string? GetPathToLinkedMultimedia(IPublication publication, MultimediaItem multimedia)
		{
			MultimediaItem? linkedMultimedia = publication.GetLinkMultimedia(multimedia);

			if (linkedMultimedia is null)
				return null;

			return publication.GetImagePath(linkedMultimedia);
		}
	}
}
