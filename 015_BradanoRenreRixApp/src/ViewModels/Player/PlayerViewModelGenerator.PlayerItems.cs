/*
 * Builds player item view models for streamed, local and independently addressed media, and builds
 * playlist players. Each public streaming overload prepares two things for its kind of location: a
 * deferred thumbnail observable and a share-link factory. It then hands both to the private
 * streaming overload, which turns the remote files into stream options using app settings and
 * wraps them in a PlayerItemViewModelImpl. The local overloads play the media card's file path and
 * choose a share link from the card's source and key. A nested single-document player leaves
 * playback when its one item ends.
 */
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Images;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Media.Models;
using MediaType = Bradano.Meps.FinderUriGenerator.Identifiers.MediaType;
using Xamarin.Essentials.Interfaces;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.Strings;

using PlayerEvent = Bradano.RenreRix.App.Player.PlayerEvent;

namespace Bradano.RenreRix.App.ViewModels.Player
{
	public sealed partial class PlayerViewModelGenerator
		: IPlayerViewModelGenerator
	{
		/// <summary>
		/// The thumbnail comes from the first Bible of the first catalog snapshot; language and
		/// chapter are used only for the share link. Observable.Defer delays resolving
		/// ICatalogClient until something subscribes. Take(1) on both the catalog and its Bibles
		/// makes the thumbnail emit at most once. If the Bible list is empty, First() throws inside
		/// Select and the thumbnail observable ends with an error.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, ChapterLocation chapterLocation, LanguageId language, string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> catalogedImage =
				Observable.Defer(() => _serviceLocator
					.GetInstance<ICatalogClient>()
					.CurrentCatalog
					.Take(1))
				.SelectMany(catalog => catalog.Bibles.Take(1))
				.Select(bibles => bibles.First())
				.Select(bible => bible.Publication.Images)
				.SelectMany(GetCatalogedImage);

			// ISettings is resolved now, but the share generator is resolved only when the
			// share-link lambda runs.
			return CreateForStreamingMedia(
				remoteMedia,
				videoTitle,
				catalogedImage,
				getMediaMarkers,
				_serviceLocator.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareBibleChapterLink(
						(int)language,
						(int)chapterLocation.BookNumber,
						(int)chapterLocation.ChapterNumber),
				clippedDuration);
		}

		/// <summary>
		/// The Bible is passed in, so no catalog lookup is needed. Defer makes GetShareDialogImage
		/// run on each subscription rather than at construction.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, IBible bible, ChapterLocation chapterLocation, string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> thumbnail =
				Observable.Defer(() =>
					Observable.Return(bible.GetShareDialogImage()));

			// The share link takes its language from the Bible's publication key, not from a
			// separate language argument.
			return CreateForStreamingMedia(
				remoteMedia,
				videoTitle,
				thumbnail,
				getMediaMarkers,
				_serviceLocator.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareBibleChapterLink(
						bible.PublicationKey.MepsLanguage,
						(int)chapterLocation.BookNumber,
						(int)chapterLocation.ChapterNumber),
				clippedDuration);
		}

		/// <summary>
		/// The mediator item is found from its location only when the thumbnail is subscribed. Its
		/// image is then chosen by GetMediatorItemImage.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, MediatorLocation mediatorLocation, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> mediatorItemImage =
				Observable.Defer(() =>
					_serviceLocator
						.GetInstance<IRenviniaMediator>()
						.FindMediaItem(mediatorLocation))
					.SelectMany(GetMediatorItemImage);

			// The share link is always built as a video mediator link, whatever the remote files
			// contain.
			return CreateForStreamingMedia(
				remoteMedia,
				documentTitle,
				mediatorItemImage,
				getMediaMarkers,
				_serviceLocator.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareMediatorLink(
						mediatorLocation,
						MediaType.Video,
						documentTitle),
				clippedDuration);
		}

		/// <summary>
		/// Looks in the first languages snapshot for the language whose MEPS id matches the
		/// document. It then finds the publication by key symbol and issue tag and fetches that
		/// publication's square image. If no language matches, Where drops the null and the
		/// thumbnail completes without a value.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, PublicationLocation publicationLocation, DocumentLocation documentLocation, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> catalogedImage =
				Observable.Defer(() => _serviceLocator.GetInstance<ICatalogClient>().CurrentCatalog.Take(1))
				.SelectMany(catalog => catalog.Languages.Take(1))
				.Select(languages => languages.FirstOrDefault(language => language.MepsLanguageId == documentLocation.MepsLanguage))
				.Where(language => language != null)
				.SelectMany(language => language.FindPublicationWithKeySymbol(publicationLocation.KeySymbol, publicationLocation.IssueTagNumber))
				.Select(publication => publication.Images)
				.SelectMany(GetCatalogedImage);

			return CreateForStreamingMedia(
				remoteMedia,
				documentTitle,
				catalogedImage,
				getMediaMarkers,
				_serviceLocator.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareDocumentLink(
						documentTitle,
						(int)documentLocation.MepsLanguage,
						(int)documentLocation.MepsDocumentId),
				clippedDuration);
		}

		/// <summary>
		/// The mediator item is already loaded, so only the image fetch is deferred.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, IMediaItem mediatorItem, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> mediatorItemImage =
				Observable.Defer(() =>
					GetMediatorItemImage(mediatorItem));

			return CreateForStreamingMedia(
				remoteMedia,
				documentTitle,
				mediatorItemImage,
				getMediaMarkers,
				_serviceLocator.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareMediatorLink(mediatorItem, documentTitle),
				clippedDuration);
		}

		/// <summary>
		/// The publication's images are used directly. The share link combines the publication's
		/// language with the document id taken from the finder link.
		/// </summary>
		public IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, ICatalogPublication publication, DocumentFinderLink link, string documentTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, TimeSpan? clippedDuration = null)
		{
			IObservable<string> catalogedImage = 
				Observable.Defer(() =>
					GetCatalogedImage(publication.Images));

			return CreateForStreamingMedia(
				remoteMedia,
				documentTitle,
				catalogedImage,
				getMediaMarkers,
				_serviceLocator
					.GetInstance<ISettings>(),
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareDocumentLink(
						documentTitle, 
						(int)publication.MepsLanguageId,
						link.MepsDocumentId),
				clippedDuration);
		}

		/// <summary>
		/// Plays a downloaded file without markers or a thumbnail. A missing title falls back to
		/// the card title, and a missing duration falls back to the card duration. The same title
		/// is passed for both title slots, and the resolution map is empty because a local file has
		/// one source.
		/// </summary>
		public IPlayerItemViewModel CreateForLocalMedia(IMediaCard mediaCard, string documentTitle = null, TimeSpan? duration = null)
		{
			if(mediaCard == null)
				throw new ArgumentNullException(nameof(mediaCard));

			documentTitle = documentTitle ?? mediaCard.Title;

			return new PlayerItemViewModelImpl(
				documentTitle,
				documentTitle,
				duration ?? mediaCard.Duration,
				mediaCard.FilePath.ToPlayerSource(MediaSourceType.Video),
				new Dictionary<int, PlayerMediaSource>(),
				() => Enumerable.Empty<IMediaMarkerViewModel>(), 
				null,

				() =>
				{
					// Mediator cards get a mediator link. Other cards get a document link or a
					// Bible chapter link, depending on the book number.
					if (mediaCard.Source != MediaSource.Mediator)
					{
						// A book number of zero or less means the key is not a Bible chapter. For
						// example, a key with BookNumber 40 and Track 5 falls to the else branch
						// and yields a chapter link for book 40, chapter 5, because Track is
						// passed as the chapter.
						if (mediaCard.MediaKey.BookNumber <= 0)
						{
							return _serviceLocator
								.GetInstance<IShareViewModelGenerator>()
								.CreateShareDocumentLink(
									documentTitle,
									mediaCard.MediaKey.MepsLanguage,
									mediaCard.MediaKey.MepsDocumentId);
						}
						else
						{
							return _serviceLocator
								.GetInstance<IShareViewModelGenerator>()
								.CreateShareBibleChapterLink(
									mediaCard.MediaKey.MepsLanguage,
									mediaCard.MediaKey.BookNumber,
									mediaCard.MediaKey.Track);
						}
					}
					else
					{
						return _serviceLocator
							.GetInstance<IShareViewModelGenerator>()
							.CreateShareMediatorLink(mediaCard, documentTitle);
					}
				},
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareMediaFileViewModel(mediaCard));
		}

		/// <summary>
		/// Same as the overload above, except the caller supplies the marker source and the
		/// thumbnail observable, which are passed through unchanged.
		/// </summary>
		public IPlayerItemViewModel CreateForLocalMedia(IMediaCard mediaCard, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, IObservable<string> thumbnail, string documentTitle = null, TimeSpan? duration = null)
		{
			if(mediaCard == null)
				throw new ArgumentNullException(nameof(mediaCard));

			documentTitle = documentTitle ?? mediaCard.Title;

			return new PlayerItemViewModelImpl(
				documentTitle,
				documentTitle,
				duration ?? mediaCard.Duration,
				mediaCard.FilePath.ToPlayerSource(MediaSourceType.Video),
				new Dictionary<int, PlayerMediaSource>(),
				getMediaMarkers, 
				thumbnail,

				() =>
				{
					if (mediaCard.Source != MediaSource.Mediator)
					{
						// The same rule as the first local overload: BookNumber <= 0 gives a
						// document link, and otherwise Track is used as the chapter number.
						if (mediaCard.MediaKey.BookNumber <= 0)
						{
							return _serviceLocator
								.GetInstance<IShareViewModelGenerator>()
								.CreateShareDocumentLink(
									documentTitle,
									mediaCard.MediaKey.MepsLanguage,
									mediaCard.MediaKey.MepsDocumentId);
						}
						else
						{
							return _serviceLocator
								.GetInstance<IShareViewModelGenerator>()
								.CreateShareBibleChapterLink(
									mediaCard.MediaKey.MepsLanguage,
									mediaCard.MediaKey.BookNumber,
									mediaCard.MediaKey.Track);
						}
					}
					else
					{
						return _serviceLocator
							.GetInstance<IShareViewModelGenerator>()
							.CreateShareMediatorLink(mediaCard, documentTitle);
					}
				},
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareMediaFileViewModel(mediaCard));
		}

		/// <summary>
		/// The throw expression rejects a null uri before anything is built. The player source is
		/// created lazily as an already-completed Task, from the uri's original string, the media
		/// type mapped to a source type, the title and the duration. There are no markers or
		/// thumbnail.
		/// </summary>
		public IPlayerItemViewModel CreateForIndependentMedia(PlaybackMediaType mediaType, Uri uri, string title, TimeSpan duration)
		{
			string path = uri?.OriginalString ?? throw new ArgumentNullException(nameof(uri));

			return new PlayerItemViewModelImpl(
				title,
				() => Task.FromResult(path.ToPlayerSource(mediaType.ToMediaSourceType(), title, duration)),
				duration,
				() => Enumerable.Empty<IMediaMarkerViewModel>(),
				null,
				() => _serviceLocator
					.GetInstance<IShareViewModelGenerator>()
					.CreateShareIndependentMediaViewModel(title, uri));
		}

		/// <summary>
		/// This is the common end point of every public streaming overload. A null videoTitle
		/// throws here, after the callers have already built their observables and lambdas.
		/// </summary>
		private IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<IMediaFile> remoteMedia, string videoTitle, IObservable<string> thumbnail, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers, ISettings settings, Func<IShareLinkViewModel> createShareLink, TimeSpan? clippedDuration = null)
		{
			if(videoTitle == null)
				throw new ArgumentNullException(nameof(videoTitle));

			// Stream options pick the main source, the per-resolution sources and the duration
			// from the remote files according to the settings.
			StreamOptions streamOptions = remoteMedia.ToStreamOptions(settings);
			// The display title is the localized streaming label with its {title} placeholder
			// replaced by videoTitle, while videoTitle itself is passed as the second title.
			string title = AppResources.label_streaming_media.Replace("{title}", videoTitle);

			return new PlayerItemViewModelImpl(
				title,
				videoTitle,
				clippedDuration ?? streamOptions.Duration,
				streamOptions.Source.ToPlayerSource(),
				streamOptions.SourceResolutions
					.ToDictionary(
						entry => entry.Key,
						entry => entry.Value.ToPlayerSource()),
				getMediaMarkers,
				thumbnail,
				createShareLink,
				null);
		}

		/// <summary>
		/// Picks the smallest square image from each emitted set: only images with Height == Width
		/// are kept, ordered by height, and the first is taken. For example, from 300x300, 100x100
		/// and 200x100, the 100x100 image is chosen. A set with no square image emits nothing, so
		/// no fetch is made.
		/// </summary>
		IObservable<string> GetCatalogedImage(IObservable<IEnumerable<IImageAsset>> imageSet)
		{
			return imageSet
				.Select(images =>
					images
						.Where(image => image.Height == image.Width)
						.OrderBy(image => image.Height)
						.FirstOrDefault())
				.Where(image => image != null)
				.SelectMany(image =>
					_serviceLocator
						.GetInstance<IRemoteImageCache>()
						.FetchImage(image.Location));
		}

		/// <summary>
		/// The square image URL is preferred, with the full-size square URL as the fallback.
		/// </summary>
		IObservable<string> GetMediatorItemImage(IMediaItem mediatorItem)
		{
			string imageUrlString = 
				mediatorItem.Images.SquareImageUrl ??
				mediatorItem.Images.SquareFullSizeImageUrl;
			// With neither URL present, Observable.Never returns an observable that neither emits
			// nor completes, so the thumbnail stays unset.
			if(imageUrlString == null)
				return Observable.Never<string>();

			return _serviceLocator.GetInstance<IRemoteImageCache>().FetchImage(new Uri(imageUrlString));
		}

		/// <summary>
		/// Builds a playlist player starting at the given position and play mode. All its services
		/// are resolved from the locator at this call.
		/// </summary>
		public IPlayerViewModel CreateForPlaylist(IReadOnlyList<IPlaylistPlayerItemViewModel> playerItems, PlayMode playMode = PlayMode.Default, int position = 0)
		{
			return new PlaylistPlayerViewModel(
				playerItems,
				playMode,
				position,
				_serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
				_serviceLocator.GetInstance<IEventAggregator>(),
				_serviceLocator.GetInstance<ISettings>(),
				_serviceLocator.GetInstance<IPlaylistPreferences>(),
				_serviceLocator.GetInstance<IConnectivity>());
		}

		/// <summary>
		/// A player holding exactly one item, which it sets as the current item at construction.
		/// </summary>
		sealed class SingleDocumentPlayerViewModel
			: PlayerViewModelBase
		{
			readonly Func<Task<IPlaylistSelectorViewModel>> _createPlaylistSelector;

			internal SingleDocumentPlayerViewModel(IPlayerItemViewModel playerItem, Func<Task<IPlaylistSelectorViewModel>> createPlaylistSelector, ISettings appSettings)
				: base(appSettings)
			{
				_createPlaylistSelector = createPlaylistSelector;

				CurrentItem = playerItem;
			}

			/// <summary>
			/// A pause event goes through the restart check first. When that check reports true,
			/// the event is consumed and the base handler never sees this pause.
			/// </summary>
			public override void OnPlayerEvent(PlayerEvent ev)
			{
				if(ev == PlayerEvent.MediaPaused)
				{
					//See if we can restart the video if it's paused within 3 seconds of playing.
					if(GetDidRestartAfterThreeSeconds())
						return;
				}

				base.OnPlayerEvent(ev);
			}

			protected override void OnEndCurrentMedia()
			{
				// With only one item there is nothing to advance to, so reaching the end exits the
				// player.
				Execute(PlayerAction.Exit);
			}

			protected override Task<IPlaylistSelectorViewModel> CreatePlaylistSelectorViewModelAsync()
			{
				// Each call runs the factory given at construction again, so every request gets a
				// fresh selector task.
				return _createPlaylistSelector();
			}
		}
	}
}
