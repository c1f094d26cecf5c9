/*
 * Turns a playlist item into its display view model and a lazily built player item, choosing the
 * handling from where the playlist's location map files the item. CreateItemViewModelInfoAsync
 * checks the map in a fixed order: independent file, mediator location, Bible chapter inside a
 * publication, then document inside a publication. It hands off to one builder per case, using
 * installed content when the publication opens locally and catalog or remote media when it does
 * not. Each builder returns a PlaylistItemInfo whose player item factory runs only when asked.
 * That factory prefers a local media card and otherwise queries streaming media behind
 * connectivity prompts, narrows markers to the item's clip, and attaches an add-to-playlist
 * callback. One userdata folder lookup is replayed to every call.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.RenreRix.Services.Connectivity;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.RenreRix.Services.PubMedia;
using Bradano.RenreRix.Services.Userdata;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.PubMedia.Query;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Services.Catalog;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
	public sealed class PlaylistItemInfoLoader
		: IPlaylistItemInfoLoader
	{
		private readonly IPlaylistItemAdder _playlistItemAdder;
		private readonly IPlaylistItemRemediator _remediator;
		private readonly IMediaMarkerViewModelGenerator _markerGenerator;
		private readonly IMepsUnit _mepsUnit;
		private readonly IConnectivity _connectivity;
		private readonly ISettings _settings;
		private readonly IMediaCollection _mediaCollection;
		private readonly IPublicationCollection _publicationCollection;
		private readonly IPubMediaClient _pubMediaClient;
		private readonly ICatalogService _catalogService;
		/// <summary>
		/// Cold until the first Connect in CreateItemViewModelInfoAsync; Replay(1) then hands the
		/// one looked-up folder to every later subscriber instead of repeating the lookup.
		/// </summary>
		private readonly IConnectableObservable<IFolder> _userdataFolder;

		/// <summary>
		/// Each null argument is resolved from ServiceLocator.Current, so a locator must be
		/// configured unless all ten dependencies are passed in.
		/// </summary>
		public PlaylistItemInfoLoader(
			IPlaylistItemAdder playlistItemAdder = null,
			IPlaylistItemRemediator remediator = null,
			IMediaMarkerViewModelGenerator markerGenerator = null,
			IMepsUnit mepsUnit = null,
			IPublicationCollection publicationCollection = null,
			IMediaCollection mediaCollection = null,
			IPubMediaClient pubMediaClient = null,
			ICatalogService catalogService = null,
			IConnectivity connectivity = null,
			ISettings settings = null)
		{
			_playlistItemAdder = playlistItemAdder ?? ServiceLocator.Current.GetInstance<IPlaylistItemAdder>();
			_remediator = remediator ?? ServiceLocator.Current.GetInstance<IPlaylistItemRemediator>();
			_mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
			_catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
			_pubMediaClient = pubMediaClient ?? ServiceLocator.Current.GetInstance<IPubMediaClient>();
			_publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
			_markerGenerator = markerGenerator ?? ServiceLocator.Current.GetInstance<IMediaMarkerViewModelGenerator>();
			_mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<IMediaCollection>();
			_connectivity = connectivity ?? ServiceLocator.Current.GetInstance<IConnectivity>();
			_settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();

			// Share the Userdata folder lookup between all method calls for performance reasons.
			_userdataFolder = Observable
				.FromAsync(() => FileStorage.GetKnownFolderAsync(KnownFolder.Userdata))
				.Replay(1);
		}

		/// <summary>
		/// Finds which location-map bucket contains the item and delegates to the matching builder;
		/// publication-based items need both a publication key and a chapter or document key.
		/// Throws InvalidOperationException when no bucket matches.
		/// </summary>
		public async Task<PlaylistItemInfo> CreateItemViewModelInfoAsync(
			IPlaylist playlist,
			IPlaylistItem item)
		{
			// Replay emits nothing until connected, so every entry point connects before awaiting;
			// once connected, later Connect calls return the existing connection rather than
			// starting a new lookup.
			_userdataFolder.Connect();
			var userdataFolder = await _userdataFolder.FirstAsync();

			// Only the first snapshot of the location map is used; later map changes do not affect
			// this result.
			var locations = await playlist.LocationMap.FirstAsync();

			// FirstOrDefault on a dictionary yields a default KeyValuePair when nothing matches,
			// so the Key is null and the check below falls through to the next bucket.
			var independentMedia = locations.ItemsByIndependentUri
				.FirstOrDefault(entry => entry.Value.Contains(item));
			var independentUri = independentMedia.Key;

			if (independentUri != null)
			{
				return GetIndependentPlaylistItemInfo(
					item,
					independentUri,
					userdataFolder);
			}
			
			// Mediator items are checked only after independent files, so an item listed in both
			// buckets is treated as an independent file.
			var mediator = locations.ItemsByMediatorLocation
				.FirstOrDefault(entry => entry.Value.Contains(item));
			var mediatorLocationKey = mediator.Key;
			
			if (mediatorLocationKey != null)
			{
				return GetMediatorPlaylistItemInfo(
					item,
					mediatorLocationKey,
					await _catalogService.GetCatalogAsync(),
					userdataFolder);
			}
			
			// A publication match alone decides nothing; the item must also appear under a Bible
			// chapter or a document, or the method ends in the exception.
			var jwpub = locations.ItemsByPublication
				.FirstOrDefault(entry => entry.Value.Contains(item));
			var pubLocationKey = jwpub.Key;
			
			// Handle the Bible.
			if (pubLocationKey != null)
			{
				// If the item has a publication key but no Bible chapter entry, control falls
				// through to the document check below.
				var bible = locations.ItemsByBibleChapter
					.FirstOrDefault(entry => entry.Value.Contains(item));
				var bibleLocationKey = bible.Key;

				if (bibleLocationKey != null)
				{
					// A null result means the Bible is not installed, which selects the remote
					// builder and makes it fetch the catalog.
					var bibleModel = await _publicationCollection
						.OpenBibleAsync(pubLocationKey.ToPublicationKey());

					return bibleModel != null
						? GetInstalledBiblePlaylistItemInfo(
							playlist,
							item,
							bibleLocationKey,
							bibleModel,
							userdataFolder)
						: GetRemoteBiblePlaylistItemInfo(
							playlist,
							item,
							pubLocationKey,
							bibleLocationKey,
							await _catalogService.GetCatalogAsync(),
							userdataFolder);
				}
			}
			
			// Handle other publications.
			var document = locations.ItemsByDocument
				.FirstOrDefault(entry => entry.Value.Contains(item));
			var docLocationKey = document.Key;

			// Both keys must be present; a document key without a publication key cannot be opened
			// and ends in the exception.
			if (pubLocationKey != null && docLocationKey != null)
			{
				// As with the Bible, a null publication switches to the catalog and streaming
				// path.
				var pub = await _publicationCollection.OpenPublicationAsync(
					pubLocationKey.ToPublicationKey());

				return pub != null
					? await GetDocumentPlaylistItemInfoFromInstalledPubAsync(
						playlist,
						item,
						pubLocationKey,
						docLocationKey,
						pub,
						userdataFolder)
					: GetDocumentPlaylistItemInfoFromPubMedia(
						playlist,
						item,
						pubLocationKey,
						docLocationKey,
						await _catalogService.GetCatalogAsync(),
						userdataFolder);
			}

			// The label is read only to make the exception message identify the item.
			var label = await item.Label.FirstAsync();
			throw new InvalidOperationException($"No supported location found for playlist item: {label}");
		}

		/// <summary>
		/// Builds info for a media file referenced by URI. The display size comes from the file on
		/// disk, so FileInfo.Length throws FileNotFoundException if the file is missing.
		/// </summary>
		private PlaylistItemInfo GetIndependentPlaylistItemInfo(
			IPlaylistItem item,
			Uri uri,
			IFolder userdataFolder)
		{
			var contentSizeDisplay = FileSize.GetLabel(new FileInfo(uri.LocalPath).Length);
			var playlistItemViewModel = PlaylistItemViewModel.FromUncatalogedMedia(item, userdataFolder, contentSizeDisplay);

			return new PlaylistItemInfo(
				playlistItemViewModel,
				new PlaylistPlayerItemViewModel(
					playlistItemViewModel,
					getPlayerItem: async () => new SelectablePlayerItem(
						playerItem: PlayerItemViewModel.CreateForIndependentMedia(
							item.MediaType,
							uri,
							playlistItemViewModel.Title,
							playlistItemViewModel.Duration),
						onPlaylistSelected: async (playlist, position) =>
						{
							// Re-adding looks the file up by file name only, in the root of the
							// userdata folder; when GetFileAsync returns null nothing is added.
							var file = await userdataFolder.GetFileAsync(Path.GetFileName(uri.LocalPath));
							if (file != null)
							{
								await _playlistItemAdder.AddIndependentItemAsync(playlist, file, playlistItemViewModel.Title, position);
							}
						})),
				item);
		}

		/// <summary>
		/// Builds info for a mediator item. With a catalog entry, the view model shows catalog
		/// data; without one, it falls back to uncataloged display and streams using the location
		/// itself. In both cases playback tries local media before streaming.
		/// </summary>
		private PlaylistItemInfo GetMediatorPlaylistItemInfo(
			IPlaylistItem item,
			MediatorLocation mediatorLocation,
			ICatalog catalog,
			IFolder userdataFolder)
		{
			// When MepsLanguage has no value, meps stays null and the item is looked up with no
			// language.
			var meps = mediatorLocation.MepsLanguage.HasValue
				? _mepsUnit.GetLanguage((int)mediatorLocation.MepsLanguage.Value)
				: null;
			// The language id is passed as null when the location has no language, as the comment
			// above notes.
			var catalogItem = catalog.FindMediatorItem(mediatorLocation, meps?.Id);

			// Returns null when no downloaded media card matches the key, which tells the caller
			// to try streaming instead; the local card carries no markers.
			async Task<SelectablePlayerItem> GetLocalPlayerItemAsync(MediaKey mediaKey, IPlaylistItemViewModel viewModel)
			{
				var localMedia = await _mediaCollection.GetMediaCardsAsync(new[] { mediaKey });
				var mediaCard = localMedia.FirstOrDefault();

				return mediaCard != null
					? new SelectablePlayerItem(CreateLocalPlayerItem(viewModel, mediaCard, () => Enumerable.Empty<IMediaMarkerViewModel>()), CreateAddToPlaylistCallback(Enumerable.Empty<IMediaMarkerViewModel>(), item.IsClipped(), onPlaylistSelected: async (playlist, position) =>
					{
						await _playlistItemAdder.AddLocalMediatorPlaylistItemAsync(playlist, mediaCard, position);
					}))
					: null;
			}

			if (catalogItem != null)
			{
				var playlistItemViewModel = PlaylistItemViewModel.FromMediatorVideo(item, catalogItem, userdataFolder);

				return new PlaylistItemInfo(
					playlistItemViewModel,
					new PlaylistPlayerItemViewModel(
						playlistItemViewModel,
						getPlayerItem: async () =>
						{
							// Local media wins over streaming, so a downloaded copy plays without
							// any network query or prompt.
							var selectablePlayerItem = await GetLocalPlayerItemAsync(catalogItem.MediaKey, playlistItemViewModel);

							if (selectablePlayerItem != null)
							{
								return selectablePlayerItem;
							}

							// The prompt executor lets the query ask about offline mode or
							// cellular data before streaming.
							var pubMedia = await _pubMediaClient.QueryForMediatorMediaAsync(catalogItem, _mepsUnit, playlistItemViewModel, CreateStreamingPromptExecutor(playlistItemViewModel));

							var streamOptions = pubMedia.ToStreamOptions(_settings);
							var markers = pubMedia.GetDistinctParagraphMarkers().Select(MediaMarkerViewModel.FromPubMediaMarker);

							return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, playlistItemViewModel.Title, playlistItemViewModel.Duration, () => markers), CreateAddToPlaylistCallback(markers, item.IsClipped(), onPlaylistSelected: async (playlist, position) =>
							{
								await _playlistItemAdder.AddStreamingMediatorPlaylistItemAsync(playlist, catalogItem, position);
							}));
						}),
					item);
			}

			var uncatalogedItemViewModel = PlaylistItemViewModel.FromUncatalogedMedia(item, userdataFolder, null);

			return new PlaylistItemInfo(
				uncatalogedItemViewModel,
				new PlaylistPlayerItemViewModel(
					uncatalogedItemViewModel,
					getPlayerItem: async () =>
					{
						// With no catalog item, the media key is derived from the mediator
						// location and the item's media type.
						var selectablePlayerItem = await GetLocalPlayerItemAsync((MediaKey)mediatorLocation.ToMediaKeyBuilder(item.MediaType.ToAppType()), uncatalogedItemViewModel);

						if (selectablePlayerItem != null)
						{
							return selectablePlayerItem;
						}

						var pubMedia = await _pubMediaClient.QueryForMediatorMediaAsync(mediatorLocation, item.MediaType.ToAppType(), _mepsUnit, uncatalogedItemViewModel, CreateStreamingPromptExecutor(uncatalogedItemViewModel));

						var streamOptions = pubMedia.ToStreamOptions(_settings);
						var markers = pubMedia.GetDistinctParagraphMarkers().Select(MediaMarkerViewModel.FromPubMediaMarker);

						return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, uncatalogedItemViewModel.Title, uncatalogedItemViewModel.Duration, () => markers), CreateAddToPlaylistCallback(markers, item.IsClipped(), onPlaylistSelected: async (playlist, position) =>
						{
							// Unlike the cataloged branch, the adder gets an explicit title and
							// stream options because there is no catalog item to supply them.
							await _playlistItemAdder.AddStreamingMediatorPlaylistItemAsync(playlist, mediatorLocation, item.MediaType, uncatalogedItemViewModel.Title, streamOptions, position);
						}));
					}),
				item);
		}

		/// <summary>
		/// Builds info for a Bible chapter whose Bible is not installed. Book and chapter data come
		/// from the unit data for the Bible info named NWTR, and playback always streams via
		/// LoadRemoteBiblePlayerItem.
		/// </summary>
		private PlaylistItemInfo GetRemoteBiblePlaylistItemInfo(
			IPlaylist playlist,
			IPlaylistItem item,
			PublicationLocation pubLocation,
			BibleChapterLocation bibleLocation,
			ICatalog catalog,
			IFolder userdataFolder)
		{
			// First throws InvalidOperationException if no Bible info has this name, and the
			// chapter lookup below throws the same way if the chapter number is absent.
			var bible = _mepsUnit.GetBibleInfos().First(info => info.Name == "NWTR");
			var language = _mepsUnit.GetLanguage((int)pubLocation.MepsLanguage);
			var book = _mepsUnit.GetBibleBook((int)bibleLocation.BookNumber, bible, language.Id);
			var mepsUnitChapterLocation = book.Chapters.First(x => (int)x.ChapterNumber == bibleLocation.Chapter);
			// The as-cast gives null for a missing or non-publication catalog item, which selects
			// the FromUnknownBible view model.
			var catalogItem = catalog.GetCatalogItems(new List<IPublicationKey> { pubLocation.ToPublicationKey() }).FirstOrDefault() as ICatalogPublicationItem;
			var viewModel = catalogItem != null
				? PlaylistItemViewModel.FromRemoteBibleChapter(item, catalogItem, book.Names, mepsUnitChapterLocation.ChapterNumber, userdataFolder)
				: PlaylistItemViewModel.FromUnknownBible(item, book.Names, mepsUnitChapterLocation.ChapterNumber, userdataFolder);

			return new PlaylistItemInfo(viewModel, new PlaylistPlayerItemViewModel(viewModel,
				getPlayerItem: () => LoadRemoteBiblePlayerItem(playlist, item, viewModel, mepsUnitChapterLocation, language, viewModel)), item);
		}

		/// <summary>
		/// Builds info for a chapter of an installed Bible, showing either a verse clip or the
		/// whole chapter; playback is deferred to LoadInstalledBiblePlayerItem.
		/// </summary>
		private PlaylistItemInfo GetInstalledBiblePlaylistItemInfo(
			IPlaylist playlist,
			IPlaylistItem item,
			BibleChapterLocation bibleLocation,
			IBible bible,
			IFolder userdataFolder)
		{
			var language = _mepsUnit.GetLanguage(bible.PublicationKey.MepsLanguage);
			var book = _mepsUnit.GetBibleBook((int)bibleLocation.BookNumber, bible.BibleInfoForCitations, language.Id);
			var chapterLocation = book.Chapters.First(x => (int)x.ChapterNumber == bibleLocation.Chapter);
			// A clip view model is used only if the item has verse markers and needs no
			// remediation. The citation spans the lowest to highest verse id, e.g. verse ids 9, 3,
			// 5 give a citation from 3 to 9, and the first citation returned is used.
			var playlistItemViewModel = item.VerseMarkers.Any() && !_remediator.NeedsRemediation(item)
				? PlaylistItemViewModel.FromBibleChapterClip(item, bible.PublicationCard, 
					_mepsUnit.GetBibleChapterCitations(bible.BibleInfoForCitations, language.Id, 
						(int)item.VerseMarkers.Select(marker => marker.VerseId).OrderBy(verse => verse).First(),
						(int)item.VerseMarkers.Select(marker => marker.VerseId).OrderBy(verse => verse).Last()).First(),
					_mepsUnit.GetBibleCluesInfo(bible.BibleInfoForCitations, language.Id), userdataFolder)
				: PlaylistItemViewModel.FromWholeBibleChapter(item, bible.PublicationCard, book.Names, chapterLocation.ChapterNumber, userdataFolder);
				
			return new PlaylistItemInfo(playlistItemViewModel, new PlaylistPlayerItemViewModel(playlistItemViewModel,
				getPlayerItem: () => LoadInstalledBiblePlayerItem(playlist, item, bible, book, chapterLocation, language, playlistItemViewModel, playlistItemViewModel)), item);
		}

		/// <summary>
		/// Builds info for a document in an installed publication. Its player factory narrows the
		/// document's paragraph markers to the item's ranges, then plays a local audio card if one
		/// exists, else streams the document's audio multimedia.
		/// </summary>
		private async Task<PlaylistItemInfo> GetDocumentPlaylistItemInfoFromInstalledPubAsync(
			IPlaylist playlist,
			IPlaylistItem item,
			PublicationLocation pubLocation,
			DocumentLocation docLocation,
			IPublication publication,
			IFolder userdataFolder)
		{
			var document = publication.FindDocumentById((int)docLocation.MepsDocumentId);
			// Only the document's audio multimedia is used, and the media key below is always an
			// audio key.
			var multimedia = publication.FindMultimediaForDocument(document, MajorMediaType.Audio);
			var mediaKey = new MediaKey.Builder
			{
				KeySymbol = pubLocation.KeySymbol,
				MepsLanguage = (int)pubLocation.MepsLanguage,
				IssueTagNumber = (int)pubLocation.IssueTagNumber.GetValueOrDefault(),
				MepsDocumentId = (int)document.MepsDocumentId,
				MediaType = MediaType.Audio,
			};
			var catalog = await _catalogService.GetCatalogAsync();

			// If the catalog has no entry under the document-based key but the multimedia has a
			// track, the key switches to track form, e.g. document 1102 with track 7 becomes
			// MepsDocumentId 0 and Track 7. A null catalog leaves the document-based key.
			if (catalog != null &&
			    !catalog.GetCatalogItems(new List<MediaKey> { (MediaKey)mediaKey }, false)
				    .Any() &&
			    multimedia.Track.HasValue)
			{
				var track = multimedia.Track.GetValueOrDefault();

				mediaKey.MepsDocumentId = 0;
				mediaKey.Track = (int)track;
			}

			// Paragraph markers on the item mean a clip; without them the whole document is shown.
			var playlistItemViewModel = item.ParagraphMarkers.Any()
				? PlaylistItemViewModel.FromDocumentClip(item, publication, document.MepsDocumentId, userdataFolder)
				: PlaylistItemViewModel.FromWholeDocument(item, publication, document, userdataFolder);
			var playlistPlayerItemViewModel = new PlaylistPlayerItemViewModel(
				playlistItemViewModel,
				getPlayerItem: async () =>
				{
					// Keyed by marker view model so the adder can map each displayed marker back
					// to its playlist paragraph marker.
					var baseParagraphMarkers = _markerGenerator.GetMediaMarkerViewModels(document, publication)
						.CreatePlaylistItemMarkers()
						.ToDictionary(
							entry => entry.Key.Marker,
							entry => entry.Value);

					// Remediation runs before the ranges are read; reassigning the captured item
					// means later runs of this factory and the callbacks see the remediated item.
					if (_remediator.NeedsRemediation(item)) 
					{
						item = await _remediator.RemediateAsync(playlist, item, publication);
					}

					// Groups the item's ranges by document id, e.g. ranges (doc 5, paragraph 2,
					// index 0) and (doc 5, paragraph 4, index 1) become 5 → [(2,0), (4,1)].
					var includedParagraphsByDocumentId = item.ParagraphMarkers
						.SelectMany(marker => marker.Ranges)
						.GroupBy(range => range.MepsDocumentId, range => (range.StartParagraphIndex, range.MarkerRelativeIndex))
						.ToDictionary(group => group.Key, group => group.ToList());

					// An item without ranges keeps every marker of the document; otherwise a
					// marker stays only if one of its ranges matches a start paragraph and
					// relative index in the same document.
					if (includedParagraphsByDocumentId.Any())
					{
						baseParagraphMarkers = baseParagraphMarkers
							.Where(entry => entry.Value.Ranges.Any(range => includedParagraphsByDocumentId.TryGetValue(range.MepsDocumentId, out var paragraphs)
							                                                                                           && paragraphs
								                                                                                           .Select(paragraph => (paragraph.Item1, paragraph.Item2))
								                                                                                           .Contains((range.StartParagraphIndex, range.MarkerRelativeIndex))))
							.ToDictionary(entry => entry.Key, entry => entry.Value);
					}
					
					var markers = baseParagraphMarkers.Select(paragraphMarker => paragraphMarker.Key).ToList();

					// Uses the key chosen above, so a track-based key looks up the track's local
					// card.
					var localMedia = await _mediaCollection.GetMediaCardsAsync(new[] { (MediaKey)mediaKey });
					var mediaCard = localMedia.FirstOrDefault();

					if (mediaCard != null)
					{
						return new SelectablePlayerItem(CreateLocalPlayerItem(playlistItemViewModel, mediaCard, () => markers), CreateAddToPlaylistCallback(markers, item.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
						{
							await _playlistItemAdder.AddInstalledDocumentPlaylistItemsAsync(
								newPlaylist,
								pubLocation,
								docLocation,
								item.MediaType,
								publication.BibleInfoForCitations,
								baseParagraphMarkers,
								document.Title,
								mediaCard,
								position);
						}));
					}

					var pubMedia = await _pubMediaClient.QueryForMultimediaAsync(
						multimedia,
						_mepsUnit,
						playlistItemViewModel,
						CreateStreamingPromptExecutor(playlistItemViewModel),
						null);

					// Returns null instead of a player item when the query finds no media files.
					if (!pubMedia.Any())
					{
						return null;
					}

					var streamOptions = pubMedia.ToStreamOptions(_settings);

					return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, playlistItemViewModel.Title, playlistItemViewModel.Duration, () => markers), CreateAddToPlaylistCallback(markers, item.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
					{
						await _playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
							newPlaylist,
							pubLocation,
							docLocation,
							item.MediaType,
							publication.BibleInfoForCitations,
							baseParagraphMarkers,
							document.Title,
							streamOptions,
							position);
					}));
				});

			return new PlaylistItemInfo(
				playlistItemViewModel,
				playlistPlayerItemViewModel,
				item);
		}

		/// <summary>
		/// Builds info for a document in a publication that is not installed. The factory finds
		/// media either through a catalog media item or by querying the publication and choosing
		/// the track whose markers name this document. It then remediates, filters markers, and
		/// streams.
		/// </summary>
		private PlaylistItemInfo GetDocumentPlaylistItemInfoFromPubMedia(IPlaylist playlist, IPlaylistItem item, PublicationLocation pubLocation, DocumentLocation docLocation, ICatalog catalog, IFolder userdataFolder)
		{
			var catalogItem = catalog.GetCatalogItems(new List<IPublicationKey> { pubLocation.ToPublicationKey() }).FirstOrDefault() as ICatalogPublicationItem;
			var playlistItemViewModel = catalogItem != null ? PlaylistItemViewModel.FromRemotePublicationDocument(item, catalogItem, userdataFolder) : PlaylistItemViewModel.FromUncatalogedMedia(item, userdataFolder, null);

			return new PlaylistItemInfo(playlistItemViewModel,
				new PlaylistPlayerItemViewModel(playlistItemViewModel, getPlayerItem: async () =>
				{
					// Track is -1 when the location has no track, leaving the document id to
					// identify the media.
					var mediaKey = new MediaKey.Builder
					{
						MepsLanguage = (int)pubLocation.MepsLanguage,
						KeySymbol = pubLocation.KeySymbol,
						IssueTagNumber = (int)pubLocation.IssueTagNumber.GetValueOrDefault(),
						Track = docLocation.Track.HasValue ? (int)docLocation.Track.Value : -1,
						MepsDocumentId = (int)docLocation.MepsDocumentId,
						MediaType = item.MediaType.ToAppType(),
					};
					var streamingPromptExecutor = CreateStreamingPromptExecutor(playlistItemViewModel);
					var catalogMediaItem = catalog.GetCatalogItems(new List<MediaKey> { (MediaKey)mediaKey }, false).FirstOrDefault() as ICatalogMediaItem;

					IEnumerable<IMediaFile> pubMedia;
					string title;

					if (catalogMediaItem != null)
					{
						pubMedia = await _pubMediaClient.QueryForMediatorMediaAsync(catalogMediaItem, _mepsUnit, playlistItemViewModel, streamingPromptExecutor);
						// The issue title takes precedence; the media asset title is used only
						// when it is null.
						title = ((ICatalogItem)catalogMediaItem).IssueTitle ?? catalogMediaItem.MediaAssetTitle;
					}
					else
					{
						// FileFormat.None is both the requested format and the key read from the
						// result below.
						var pubMediaByFormat = await _pubMediaClient.QueryBuilder
							.BuildForPublication(
								pubLocation.KeySymbol,
								_mepsUnit.GetLanguage((int)pubLocation.MepsLanguage).Symbol,
								_mepsUnit.GetBestUiLanguage(CultureInfo.CurrentUICulture).Symbol,
								pubLocation.IssueTagNumber,
								new[] { FileFormat.None })
							.QueryPubMediaAsync(playlistItemViewModel, streamingPromptExecutor);

						IEnumerable<IMediaFile> pubMediaFile = null;
						// The track comes from the first file whose markers carry this document
						// id; a null result or no matching file leaves track null.
						var track = pubMediaByFormat != null && pubMediaByFormat.TryGetValue(FileFormat.None, out pubMediaFile)
							? pubMediaFile.FirstOrDefault(file => file.Markers?.DocumentId == docLocation.MepsDocumentId)?.Track
							: null;

						// Without a track, the user is told there is no media and no player item
						// is produced.
						if (!track.HasValue)
						{
							await playlistItemViewModel.Inform.Handle(InformDialog.NoMedia);
							return null;
						}

						var trackNumber = track.GetValueOrDefault();
						// Every file on that track is kept, so stream options can be built from
						// all of them.
						pubMedia = pubMediaFile.Where(file => file.Track == trackNumber);
						title = pubMedia.FirstOrDefault()?.Title;
					}

					if (!pubMedia.Any())
					{
						return null;
					}

					if (_remediator.NeedsRemediation(item)) 
					{
						// ConfigureAwait(false) lets the code after this await continue without
						// the caller's synchronization context.
						item = await _remediator.RemediateAsync(playlist, item, pubMedia).ConfigureAwait(false);
					}

					var paragraphMarkers = GetParagraphMarkers(pubMedia, item, docLocation);
					var markers = paragraphMarkers.Select(group => group.Key).ToList();
					
					var streamOptions = pubMedia.ToStreamOptions(_settings);

					return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, playlistItemViewModel.Title, playlistItemViewModel.Duration, () => markers), CreateAddToPlaylistCallback(markers, item.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
					{
						// Uses the first Bible info from the unit data, because no installed
						// publication supplies its own.
						await _playlistItemAdder.AddStreamingDocumentPlaylistItemsAsync(
							newPlaylist,
							pubLocation,
							docLocation,
							item.MediaType,
							_mepsUnit.GetBibleInfos().First(),
							paragraphMarkers,
							title,
							streamOptions,
							position);
					}));
				}), item);
		}

		/// <summary>
		/// Maps streamed paragraph markers to playlist paragraph markers for one document, using
		/// the first file that has a marker container. It returns an empty dictionary when no file
		/// has markers.
		/// </summary>
		private IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker> GetParagraphMarkers(
			IEnumerable<IMediaFile> mediaFiles,
			IPlaylistItem playlistItem,
			DocumentLocation docLocation)
		{
			var markersContainer = mediaFiles
				.Select(file => file.Markers)
				.FirstOrDefault(container => container != null);

			if (markersContainer == null)
			{
				return new Dictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>();
			}

			var markerDocId = markersContainer.DocumentId;
			var markers = markersContainer
				.Markers;
			var ranges = playlistItem
				.ParagraphMarkers
				.SelectMany(marker => marker.Ranges);
			// Without ranges on the item, every marker in the container is kept; with ranges, a
			// marker is kept only when a range contains its document and paragraph id.
			if (ranges.Any())
			{
				markers = markers
					.Where(marker => ranges.Any(range => range.Contains((uint)markerDocId.Value, (uint)marker.MepsParagraphId.Value)));
			}

			// Groups the markers by paragraph for the location's document id, which can differ
			// from the container's document id used for filtering.
			var markerParagraphs = PubMediaParagraphMarkerLookup.Create(markers).GetParagraphMarkers((int)docLocation.MepsDocumentId);

			return markerParagraphs.ToDictionary(
				markerGroup => MediaMarkerViewModel.FromPubMediaMarker(markerGroup.Key),
				markerGroup => markerGroup.Value);
		}

		/// <summary>
		/// Streams a chapter of a Bible that is not installed. Verse markers come from the first
		/// file that has a marker container and are narrowed to the time window of the item's own
		/// verse markers.
		/// </summary>
		private async Task<ISelectablePlayerItem> LoadRemoteBiblePlayerItem(
			IPlaylist playlist,
			IPlaylistItem playlistItem,
			IPlaylistItemViewModel playlistItemViewModel,
			ChapterLocation mepsUnitChapter,
			Language language,
			IDialogInteractionViewModel interactions)
		{
			var files = await _pubMediaClient.QueryForBibleChapterAsync(
				(int)mepsUnitChapter.BookNumber,
				(int)mepsUnitChapter.ChapterNumber,
				language.Symbol,
				_mepsUnit,
				interactions,
				CreateStreamingPromptExecutor(playlistItemViewModel));

			// Returns null when the query finds no files.
			if (!files.Any())
			{
				return null;
			}

			var markers = files
				.Select(file => file.Markers)
				.FirstOrDefault(container => container != null);
			var verseMarkers = markers != null
				? PubMediaVerseMarkerViewModel.Create(markers)
				: Enumerable.Empty<PubMediaVerseMarkerViewModel>();

			if (_remediator.NeedsRemediation(playlistItem)) 
			{
				// The remediated item is captured here, so the verse filtering below reads the
				// repaired markers.
				playlistItem = await _remediator.RemediateAsync(playlist, playlistItem, files);
			}

			// Sorting by start time makes First and Last the earliest and latest verses, whatever
			// their order in the item.
			var sortedVerseMarkers = playlistItem.VerseMarkers.OrderBy(marker => marker.MarkerStartTime);
			
			// Window example: item markers starting at 10 s (5 s long) and 40 s (8 s long) give 10
			// to 48 s, keeping stream markers that start in that range. An item without verse
			// markers keeps all stream markers.
			if (playlistItem.VerseMarkers.Any()) {
				var start = sortedVerseMarkers.First().MarkerStartTime;
				var lastVerse = sortedVerseMarkers.Last();
				var end = (lastVerse != null) ? lastVerse.MarkerStartTime + lastVerse.MarkerDuration : start;
				verseMarkers = verseMarkers.Where(marker => marker.Marker.Start >= start &&  marker.Marker.Start <= end);
			}
			
			// ToList fixes the filtered set once, so the player and the add callback enumerate the
			// same result without re-running the filter.
			verseMarkers = verseMarkers.ToList();
			
			var markerModels = verseMarkers.Select(verseMarker => verseMarker.Marker);

			var streamOptions = files.ToStreamOptions(_settings);

			return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, playlistItemViewModel.Title, playlistItemViewModel.Duration, () => markerModels), CreateAddToPlaylistCallback(markerModels, playlistItem.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
			{
				await _playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(newPlaylist, language.Id, streamOptions,
					mepsUnitChapter, verseMarkers, position);
			}));
		}

		/// <summary>
		/// Plays a chapter of an installed Bible, first from a local audio card found by book and
		/// chapter, else by streaming. Verse markers come from the installed Bible and are clipped
		/// to the item's verse range.
		/// </summary>
		private async Task<ISelectablePlayerItem> LoadInstalledBiblePlayerItem(
			IPlaylist playlist,
			IPlaylistItem playlistItem,
			IBible bible,
			BibleBook book,
			ChapterLocation chapterLocation,
			Language language,
			IPlaylistItemViewModel playlistItemViewModel,
			IDialogInteractionViewModel interactions)
		{

			// Remediation comes first so that ClipVerseMarkers reads the repaired verse markers.
			if (_remediator.NeedsRemediation(playlistItem))
			{
				playlistItem = await _remediator.RemediateAsync(playlist, playlistItem, bible);
			}
			var verseMarkers = _markerGenerator.GetMediaMarkerViewModels(chapterLocation, bible);
			verseMarkers = ClipVerseMarkers(playlistItem, verseMarkers);

			// For the local lookup the chapter number goes in Track and the book in BookNumber,
			// under a fixed key symbol and the Bible's language.
			var mediaKey = new MediaKey.Builder
			{
				KeySymbol = "nwt",
				MepsLanguage = (int)language.Id,
				BookNumber = (int)chapterLocation.BookNumber,
				Track = (int)chapterLocation.ChapterNumber,
				MediaType = MediaType.Audio,
			};

			var markers = verseMarkers.Select(verseMarker => verseMarker.Marker);
			var localBibleMedia = await _mediaCollection.GetMediaCardsAsync(new[] { (MediaKey)mediaKey });
			var mediaCard =  localBibleMedia.FirstOrDefault();

			if (mediaCard != null)
			{
				return new SelectablePlayerItem(CreateLocalPlayerItem(playlistItemViewModel, mediaCard, () => markers), CreateAddToPlaylistCallback(markers, playlistItem.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
				{
					// The chapter is found again through mediaKey.Track, which holds this
					// chapter's number.
					await _playlistItemAdder.AddInstalledBiblePlaylistItemsAsync(newPlaylist, mediaCard,
						((IPublication)bible).BibleInfoForCitations, book.Chapters.FirstOrDefault(chapter => (int)chapter.ChapterNumber == mediaKey.Track), verseMarkers, position);
				}));
			}

			// Reached only when no local card exists; returns null if the query finds no files.
			var files = await _pubMediaClient.QueryForBibleChapterAsync(
				(int)chapterLocation.BookNumber,
				(int)chapterLocation.ChapterNumber,
				language.Symbol,
				_mepsUnit,
				interactions,
				CreateStreamingPromptExecutor(playlistItemViewModel));

			if (!files.Any())
			{
				return null;
			}

			var streamOptions = files.ToStreamOptions(_settings);

			return new SelectablePlayerItem(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, playlistItemViewModel.Title, playlistItemViewModel.Duration, () => markers), CreateAddToPlaylistCallback(markers, playlistItem.IsClipped(), onPlaylistSelected: async (newPlaylist, position) =>
			{
				await _playlistItemAdder.AddStreamingBiblePlaylistItemsAsync(newPlaylist, language.Id, streamOptions,
					((IPublication)bible).BibleInfoForCitations, chapterLocation, verseMarkers, position);
			}));
		}

		/// <summary>
		/// Wraps a local media card in a player item; markers are passed as a function so they are
		/// read only when the player asks for them.
		/// </summary>
		private IPlayerItemViewModel CreateLocalPlayerItem(
			IPlaylistItemViewModel playlistItem,
			IMediaCard mediaCard,
			Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers)
		{
			var localMediaPlayerItem = PlayerItemViewModel.CreateForLocalMedia(
				mediaCard,
				playlistItem.Title,
				playlistItem.Duration,
				getMediaMarkers);
			return localMediaPlayerItem;
		}

		/// <summary>
		/// Wraps an add-to-playlist action so that a clipped item with markers but none selected
		/// gets all markers reselected before the action runs.
		/// </summary>
		private AddToPlaylistDelegate CreateAddToPlaylistCallback(
			IEnumerable<IMediaMarkerViewModel> markers,
			bool isClipped,
			AddToPlaylistDelegate onPlaylistSelected)
		{
			return (playlist, position) =>
			{
				// e.g. a clipped item with three markers, none selected: shouldAddAllMarkers is
				// true and isClippedWithMarker false, so all three are selected. An unclipped item
				// or an empty marker list is left as is.
				var shouldAddAllMarkers = isClipped && markers.Any();
				var isClippedWithMarker = shouldAddAllMarkers && markers.Any(marker => marker.Selected);
				
				if (shouldAddAllMarkers && !isClippedWithMarker)
				{
					/*
					* If item should have markers selected by default but there is no reason to, select all.
					* This happens when the markers outside of trimmed area are deselected by trimming and
					* the item is then set to player or added to a playlist. Re-selecting prevents
					* repercussions in displaying the item and adding back to a playlist.
					*/
					foreach (var marker in markers)
					{
						marker.Selected = true;
					}
				}
				
				onPlaylistSelected(playlist, position);
			};
		}

		/// <summary>
		/// Keeps verse markers whose verse id lies between the item's lowest and highest verse ids,
		/// inclusive; e.g. item verses 12, 4, 7 keep 4 through 12. An item with no verse markers
		/// returns the input unfiltered.
		/// </summary>
		private IEnumerable<JwpubVerseMarkerViewModel> ClipVerseMarkers(IPlaylistItem item, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers)
		{
			var orderedVerses = item.VerseMarkers
				.Select(marker => marker.VerseId).OrderBy(verse => verse).ToList();
			if (!orderedVerses.Any())
			{
				return verseMarkers;
			}
			var firstVerse = orderedVerses.First();
			var lastVerse = orderedVerses.Last();
			return verseMarkers.Where(verseMarker => verseMarker.VerseId >= firstVerse && verseMarker.VerseId <= lastVerse);
		}

		/// <summary>
		/// Builds the prompts used before streaming, paired with the view model's gatekeeper task.
		/// Each step returns true only when the user picks JustOnce.
		/// </summary>
		private IConditionalExecutor CreateStreamingPromptExecutor(IPlaylistItemViewModel playlistItemViewModel)
		{
			var availableSteps = new Dictionary<string, Func<Task<bool>>>
			{
				["offline_mode_gate_locked"] = async () => await playlistItemViewModel.Prompt
					.Handle(PromptDialog.OfflineMode) == PromptOption.JustOnce
			};

			// Set up a prompt to proceed on cellular if that connection type will be used.
			if (_connectivity.UsingCellular())
			{
				availableSteps["stream_over_cellular_gate_locked"] = async () => await playlistItemViewModel
					.Prompt.Handle(PromptDialog.StreamOverCellular) == PromptOption.JustOnce;
			}

			return ConditionalExecutor.FromGatekeeper(playlistItemViewModel.GatekeeperAsync(), availableSteps);
		}
	}
}
