/*
 * Builds player view models for one piece of media from several sources: installed media cards,
 * remote catalog items, remote multimedia references, installed publication documents, installed
 * videos with no publication, and extracts played locally or streamed. Each factory checks its
 * arguments, wraps the media in a local or streaming player item view model, and hands it to
 * CreateAsync with the event aggregator, the settings and a delegate that later builds a playlist
 * selector. Remote factories first query the pub media client with a cellular-streaming guard and
 * return null when no file comes back. Marker view models are wrapped in Lazy so they are built
 * only when first requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Messages;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.PubMedia;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.Jwpub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Metadata;
using Validation;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
	public static partial class PlayerViewModel
	{
		/// <summary>
		/// Settings key and default for the stored video playback rate; 1.0 is normal speed.
		/// </summary>
		private const string CurrentPlaybackRateKey = "current_video_playback_rate";
		private const double CurrentPlaybackRateDefault = 1.0;

		/// <summary>
		/// Builds a player for a media card already on the device, with no markers and a playlist
		/// selector keyed by the card's media key.
		/// </summary>
		public static Task<IPlayerViewModel> FromInstalledMediatorMediaAsync(IMediaCard mediaCard
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(mediaCard, nameof(mediaCard));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			// The markers delegate returns a new empty sequence on each call, so locally installed
			// mediator media never shows markers.
			var playlistItemViewModel = PlayerItemViewModel
				.CreateForLocalMedia(mediaCard, mediaCard.Title, markers: () => Enumerable.Empty<IMediaMarkerViewModel>());

			// The task from CreateAsync is returned without awaiting, so argument failures above
			// throw at the call rather than inside the returned task.
			return CreateAsync(
				playlistItemViewModel, eventAggregator, settings,
				CreatePlaylistItemSelectorDelegate(mediaCard.MediaKey, playlistSelectorGenerator, playlistItemAdder));
		}

		/// <summary>
		/// Streams a catalog item that is not installed, choosing stream options from the files the
		/// pub media client returns.
		/// </summary>
		public static async Task<IPlayerViewModel> FromRemoteMediatorMediaAsync(ICatalogMediaItem catalogItem
			, IMepsUnit mepsUnit
			, IPubMediaClient pubMediaClient
			, IDialogInteractionViewModel interactions
			, IConnectivity connectivity
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(catalogItem, nameof(catalogItem));
			Requires.NotNull(mepsUnit, nameof(mepsUnit));
			Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
			Requires.NotNull(interactions, nameof(interactions));
			Requires.NotNull(connectivity, nameof(connectivity));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			// A new guard is built for each call from the dialog interactions, event aggregator
			// and connectivity, and it goes along with the query.
			var remoteMediaFiles = await pubMediaClient.QueryForMediatorMediaAsync(catalogItem, mepsUnit, interactions,
				CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity));
			// An empty result means nothing can be played, so callers of this factory must handle
			// a null player.
			if (!remoteMediaFiles.Any())
			{
				return null; // no playback options available
			}

			// Create lazy marker sequence which only exists at init (rare), or when the user wants to play avoiding cellular data (common)
			Lazy<IEnumerable<IMediaMarkerViewModel>> markers = new Lazy<IEnumerable<IMediaMarkerViewModel>>(()
				=> remoteMediaFiles.SelectMany(mediaFile => mediaFile.Markers.Select(remoteMarker
							=> new MediatorMediaMarkerViewModel(mediaFile, remoteMarker))));

			// Stream options are chosen from all returned files with the user's settings, and
			// their duration becomes the player item's duration.
			StreamOptions streamOptions = remoteMediaFiles.ToStreamOptions(settings);
			// Lazy caches the LINQ query, not its results, so each enumeration of markers.Value
			// constructs new MediatorMediaMarkerViewModel instances.
			return await CreateAsync(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, catalogItem.MediaAssetTitle, streamOptions.Duration, () => markers.Value), eventAggregator,
				settings, CreatePlaylistItemSelectorDelegate(catalogItem.MediaKey, playlistSelectorGenerator, playlistItemAdder));
		}

		/// <summary>
		/// Streams media named by a publication's multimedia reference that is not a document
		/// reference.
		/// </summary>
		public static async Task<IPlayerViewModel> FromRemoteMultimediaReferenceAsync(Multimedia multimedia
			, IMepsUnit mepsUnit
			, IPubMediaClient pubMediaClient
			, IDialogInteractionViewModel interactions
			, IConnectivity connectivity
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(multimedia, nameof(multimedia));
			Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
			Requires.NotNull(interactions, nameof(interactions));
			Requires.NotNull(mepsUnit, nameof(mepsUnit));
			Requires.NotNull(connectivity, nameof(connectivity));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));
			// Only references with CategoryType None are accepted; document references go through
			// FromInstalledPublicationDocumentAsync.
			Requires.Argument(multimedia.CategoryType == MultimediaCategoryType.None, nameof(multimedia), "Multimedia must not be a document reference, instead use FromInstalledPublicationDocumentAsync.");

			var remoteMediaFiles = await pubMediaClient.QueryForMultimediaAsync(multimedia, mepsUnit, interactions,
				CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity));
			if (!remoteMediaFiles.Any())
			{
				return null; // no playback options available
			}

			// Create lazy marker sequence which only exists at init (rare), or when the user wants to play avoiding cellular data (common)
			var markers = new Lazy<IEnumerable<IMediaMarkerViewModel>>(()
				=> remoteMediaFiles.SelectMany(mediaFile => mediaFile.Markers.Select(remoteMarker
							=> new MediatorMediaMarkerViewModel(mediaFile, remoteMarker))));

			var streamOptions = remoteMediaFiles.ToStreamOptions(settings);
			// A null, empty or whitespace label such as "  " falls back to the first file's title;
			// First cannot throw here because an empty result already returned null.
			string label = string.IsNullOrWhiteSpace(multimedia.Label)
				? remoteMediaFiles.First().Title
				: multimedia.Label;
			// The playlist selector is keyed by a media key derived from the multimedia reference
			// and the MEPS unit.
			return await CreateAsync(PlayerItemViewModel.CreateForStreamingMedia(streamOptions, label, streamOptions.Duration, () => markers.Value), eventAggregator,
				settings, CreatePlaylistItemSelectorDelegate(multimedia.ToMediaKey(mepsUnit), playlistSelectorGenerator, playlistItemAdder));
		}

		/// <summary>
		/// Plays installed media that belongs to a document of an installed publication, with
		/// paragraph markers for that document.
		/// </summary>
		public static Task<IPlayerViewModel> FromInstalledPublicationDocumentAsync(IPublication publication, IMediaCard mediaCard, Multimedia multimedia, Document document, IMediaMarkerViewModelGenerator markerGenerator, IEventAggregator eventAggregator, Plugin.Settings.Abstractions.ISettings settings, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(publication, nameof(publication));
			Requires.NotNull(mediaCard, nameof(mediaCard));
			Requires.NotNull(multimedia, nameof(multimedia));
			Requires.NotNull(document, nameof(document));
			Requires.NotNull(markerGenerator, nameof(markerGenerator));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			// The title comes from the publication's view title for this document, not from the
			// media card.
			var title = publication.GetViewTitle(document.MepsDocumentId);
			// Markers are built from the publication, the document and the multimedia together,
			// and only when the player first asks for them.
			var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(()
				=> markerGenerator.CreateMarkers(publication, document, multimedia));

			var playlistItemViewModel = PlayerItemViewModel.CreateForLocalMedia(mediaCard, title, markers: () => markers.Value);

			// This selector overload records publication and document locations as well as the
			// media key, so the playlist item stays linked to the document.
			return CreateAsync(playlistItemViewModel, eventAggregator, settings,
				CreatePlaylistItemSelectorDelegate(
					publication.ToPublicationLocation(),
					document.FromDocument(),
					mediaCard.MediaKey,
					title,
					playlistSelectorGenerator,
					playlistItemAdder));
		}

		/// <summary>
		/// Plays an installed video that has no installed publication, without markers; any
		/// document link is looked up remotely.
		/// </summary>
		public static Task<IPlayerViewModel> FromInstalledVideoWithoutPublicationAsync(IMediaCard mediaCard
			, ICatalogMediaItem catalogMedia
			, IMepsUnit mepsUnit
			, IPubMediaClient pubMediaClient
			, IDialogInteractionViewModel interactions
			, IConnectivity connectivity
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(mediaCard, nameof(mediaCard));
			Requires.NotNull(catalogMedia, nameof(catalogMedia));
			Requires.NotNull(mepsUnit, nameof(mepsUnit));
			Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
			Requires.NotNull(interactions, nameof(interactions));
			Requires.NotNull(connectivity, nameof(connectivity));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			string title = mediaCard.Title;
			var playlistItemViewModel = PlayerItemViewModel.CreateForLocalMedia(mediaCard, title, markers: () => Enumerable.Empty<IMediaMarkerViewModel>());

			// The remote query runs inside the selector delegate, so nothing is fetched when the
			// player is built, only when the delegate runs.
			return CreateAsync(playlistItemViewModel, eventAggregator, settings,
				async () =>
				{
					IEnumerable<IMediaFile> mediaFiles = await pubMediaClient.QueryForMediatorMediaAsync(catalogMedia, mepsUnit, interactions,
						CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity));
					// Takes the DocumentId of the first file whose Markers is not null; with no
					// files, all Markers null or a null DocumentId, the pattern fails and no
					// selector is made. Example: Markers null, then markers with DocumentId 123,
					// gives docId 123.
					if (mediaFiles.Select(file => file.Markers).Where(markers => markers != null).FirstOrDefault()?.DocumentId is int docId)
					{
						MediaKey mediaKey = catalogMedia.MediaKey;
						// Locations come from the catalog media key: an IssueTagNumber of 0 or
						// less becomes null, and a Track of -1 becomes null while 0 stays 0. No
						// paragraph markers are stored.
						return await playlistSelectorGenerator.CreateAsync(async (playlist, index) =>
							await playlistItemAdder.AddDocumentPlaylistItemAsync(
								playlist,
								new PublicationLocation((uint)mediaKey.MepsLanguage, mediaKey.KeySymbol, mediaKey.IssueTagNumber > 0 ? (uint)mediaKey.IssueTagNumber : (uint?)default),
								new DocumentLocation((uint)mediaKey.MepsLanguage, (uint)docId, mediaKey.Track > -1 ? (uint)mediaKey.Track : (uint?)default),
								Enumerable.Empty<PlaylistItemParagraphMarker>(),
								mediaCard.MediaKey.MediaType.ToUserdataType(),
								title,
								mediaCard.Duration));
					}
					// Without a document id there is nothing to link a playlist item to, so the
					// delegate yields null.
					return null;
				}
			);
		}

		/// <summary>
		/// Plays an installed media card for the document an extract refers to, within the target
		/// publication.
		/// </summary>
		public static Task<IPlayerViewModel> FromInstalledExtractAsync(IPublication targetPublication
			, IMediaCard mediaCard
			, Extract extract
			, IMediaMarkerViewModelGenerator markerGenerator
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(targetPublication, nameof(targetPublication));
			Requires.NotNull(mediaCard, nameof(mediaCard));
			Requires.NotNull(extract, nameof(extract));
			Requires.NotNull(markerGenerator, nameof(markerGenerator));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			// The extract names its document by MEPS document id, and the multimedia is then
			// looked up from that document.
			var document = targetPublication.GetDocument(extract.RefMepsDocumentId);
			var multimedia = targetPublication.FindMultimediaForDocument(document);
			string title = targetPublication.GetViewTitle(document.MepsDocumentId);

			var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(()
				=> markerGenerator.CreateMarkers(targetPublication, multimedia));
			var playlistItemViewModel = PlayerItemViewModel.CreateForLocalMedia(mediaCard, title, markers: () => markers.Value);

			return CreateAsync(playlistItemViewModel, eventAggregator,
				settings, CreatePlaylistItemSelectorDelegate(
					targetPublication.ToPublicationLocation(),
					document.FromDocument(),
					mediaCard.MediaKey,
					title,
					playlistSelectorGenerator,
					playlistItemAdder));
		}

		/// <summary>
		/// Streams the media for an extract's document when no media card is installed, and returns
		/// null if the query yields no files.
		/// </summary>
		public static async Task<IPlayerViewModel> FromInstalledExtractAsync(IPublication targetPublication
			, Extract extract
			, IMediaMarkerViewModelGenerator markerGenerator
			, IMepsUnit mepsUnit
			, IPubMediaClient pubMediaClient
			, IDialogInteractionViewModel interactions
			, IConnectivity connectivity
			, IEventAggregator eventAggregator
			, Plugin.Settings.Abstractions.ISettings settings
			, IPlaylistSelectorViewModelGenerator playlistSelectorGenerator
			, IPlaylistItemAdder playlistItemAdder)
		{
			Requires.NotNull(targetPublication, nameof(targetPublication));
			Requires.NotNull(extract, nameof(extract));
			Requires.NotNull(markerGenerator, nameof(markerGenerator));
			Requires.NotNull(mepsUnit, nameof(mepsUnit));
			Requires.NotNull(pubMediaClient, nameof(pubMediaClient));
			Requires.NotNull(interactions, nameof(interactions));
			Requires.NotNull(connectivity, nameof(connectivity));
			Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Requires.NotNull(settings, nameof(settings));
			Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
			Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));

			var document = targetPublication.GetDocument(extract.RefMepsDocumentId);
			var multimedia = targetPublication.FindMultimediaForDocument(document);
			string title = targetPublication.GetViewTitle(document.MepsDocumentId);

			var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(()
				=> markerGenerator.CreateMarkers(targetPublication, multimedia));

			// One guard instance both wraps the query through GetResultOrDefaultAsync and is
			// passed into it, so both uses share its state.
			var guard = CreateStreamOverCellularGuard(interactions, eventAggregator, connectivity);
			// The document location uses the publication's MEPS language index and the document's
			// track when it is 0 or more; for example, Track 3 gives 3 and Track -1 gives null.
			var remoteMediaFiles = await guard.GetResultOrDefaultAsync(()
				=> pubMediaClient.QueryForMultimediaAsync(multimedia, mepsUnit, interactions, guard, new DocumentLocation(
					(uint)targetPublication.KeyPersist.MepsLanguageIndex, (uint)document.MepsDocumentId, document.Track >= 0
						? (uint)document.Track
						: (uint?)default)));
			if (!remoteMediaFiles.Any())
			{
				return null; // no playback options available
			}

			StreamOptions streamOptions = remoteMediaFiles.ToStreamOptions(settings);
			var playlistItemViewModel = PlayerItemViewModel.CreateForStreamingMedia(streamOptions, title, streamOptions.Duration, () => markers.Value);

			// This selector overload takes no media key, only the publication location, document
			// location and title.
			return await CreateAsync(playlistItemViewModel, eventAggregator,
				settings, CreatePlaylistItemSelectorDelegate(targetPublication.ToPublicationLocation(), document.FromDocument(), title,
					playlistSelectorGenerator, playlistItemAdder));
		}
	}
}
