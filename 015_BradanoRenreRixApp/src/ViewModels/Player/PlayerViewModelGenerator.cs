using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        private readonly IServiceLocator _serviceLocator;

        public PlayerViewModelGenerator(IServiceLocator serviceLocator = null)
        {
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        #region Bible

        public Task<IPlayerViewModel> FromInstalledBible(IBible bible, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, IDialogInteractionViewModel interactions)
            => FromInstalledBibleStreamingChapter(bible, chapterLocation, verseMarkers, interactions);

        public Task<IPlayerViewModel> FromInstalledBibleChapter(IBible bible, IMediaCard mediaCard, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers)
            => FromInstalledBibleAndChapterAsync(mediaCard, chapterLocation, verseMarkers, bible);

        public Task<IPlayerViewModel> FromInstalledBibleChapter(IBible bible, IMediaCard mediaCard, ChapterLocation chapterLocation)
            => FromInstalledBibleAndChapterAsync(mediaCard, chapterLocation, _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(chapterLocation, bible), bible);

        public Task<IPlayerViewModel> FromInstalledBible(IBible bible, ChapterLocation chapterLocation, IDialogInteractionViewModel interactions)
            => FromInstalledBibleStreamingChapter(bible, chapterLocation, _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(chapterLocation, bible), interactions);

        public async Task<IPlayerViewModel> FromInstalledBibleLink(IBible bible, BibleFinderLink link, IDialogInteractionViewModel interactions)
        {
            IMepsUnit mepsLanguage = _serviceLocator.GetInstance<IMepsUnit>();
            ChapterLocation chapterLocation = mepsLanguage
                .GetBibleBook(link.BookNumber, mepsLanguage.GetBibleInfos().First(), mepsLanguage.GetLanguage(bible.PublicationKey.MepsLanguage).Id)
                .Chapters
                .First(chapter => chapter.ChapterNumber == link.ChapterNumber);
            
            IMediaCard mediaCard = await _serviceLocator.GetInstance<IMediaCollection>().GetMediaCardAsync(link.ToMediaKey(bible.PublicationKey));

            if (mediaCard != null)
            {
                return await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().FromInstalledBibleChapter(bible, mediaCard, chapterLocation);
            }

            return await FromInstalledBibleStreamingChapter(bible, chapterLocation, _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(link, bible), interactions);
        }

        public Task<IPlayerViewModel> FromRemoteBibleLink(ICatalogBible bible, BibleFinderLink link, IDialogInteractionViewModel interactions)
        {
            IMepsUnit mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();
            var language = mepsUnit.GetLanguage((int) bible.Publication.MepsLanguageId).Id;
            ChapterLocation chapterLocation = mepsUnit
                .GetBibleBook(link.BookNumber, mepsUnit.GetBibleInfos().First(), language)
                .Chapters
                .First(chapter => chapter.ChapterNumber == link.ChapterNumber);

            return FromRemoteBibleChapter(chapterLocation, language,
                files => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(files, link), interactions);
        }

        public Task<IPlayerViewModel> FromRemoteBibleCitation(BibleChapterCitation chapterCitation, LanguageId language, IDialogInteractionViewModel interactions)
            => FromRemoteBibleChapter(chapterCitation.ChapterLocation, language,
                files => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetVerseMarkers(files, chapterCitation), interactions);

        #endregion

        #region JWPub

        public Task<IPlayerViewModel> FromInstalledPublicationDocument(IPublication publication, IMediaCard mediaCard, Multimedia multimedia, Document document)
        {
            if (publication == null)
            {
                throw new ArgumentNullException(nameof(publication));
            }
            if (mediaCard == null)
            {
                throw new ArgumentNullException(nameof(mediaCard));
            }
            if (multimedia == null)
            {
                throw new ArgumentNullException(nameof(multimedia));
            }
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            return _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateLocalDocumentPlayer(publication, mediaCard, document, multimedia, () => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(document, publication).ToList());
        }

        public async Task<IPlayerViewModel> FromInstalledPublication(IEnumerable<IMediaFile> remoteMedia, IPublication targetPublication, Multimedia multimedia, Document document, IDialogInteractionViewModel interactions)
        {
            string title = targetPublication.GetViewTitle(document.MepsDocumentId);

            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(document, targetPublication).ToList());

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMedia, targetPublication, document, title, () => markers.Value.Select(marker => marker.Marker)), () => CreatePlaylistSelector(title, remoteMedia, targetPublication, multimedia, () => markers.Value));
        }

        public async Task<IPlayerViewModel> FromRemoteMultimediaReference(Multimedia multimedia, IDialogInteractionViewModel interactions)
        {
            var provider = _serviceLocator.GetInstance<IConditionalExecutorProvider>();
            var streamSettingsOptionGuard = provider.CreateStreamSettingsOptionGuard(interactions).Guard;
            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(multimedia, interactions, streamSettingsOptionGuard);

            if (remoteMediaFiles == null || !remoteMediaFiles.Any())
            {
                return null;
            }

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, multimedia.ToMediatorLocation(), multimedia.Label ?? remoteMediaFiles.First().Title, () => Enumerable.Empty<IMediaMarkerViewModel>()), () =>
            {
                return Task.FromResult<IPlaylistSelectorViewModel>(null);
            });
        }

        public Task<IPlayerViewModel> FromInstalledExtract(IPublication targetPublication, Extract extract, IDialogInteractionViewModel interactions)
        {
            if (targetPublication == null)
            {
                throw new ArgumentNullException(nameof(targetPublication));
            }
            if (extract == null)
            {
                throw new ArgumentNullException(nameof(extract));
            }
            if (interactions == null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            return CreateStreamingDocumentPlayer(targetPublication, targetPublication.GetDocument(extract.RefMepsDocumentId), interactions, () => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(extract, targetPublication).ToList());
        }

        public Task<IPlayerViewModel> FromInstalledExtract(IPublication targetPublication, IMediaCard mediaCard, Extract extract)
        {
            if (targetPublication == null)
            {
                throw new ArgumentNullException(nameof(targetPublication));
            }
            if (mediaCard == null)
            {
                throw new ArgumentNullException(nameof(mediaCard));
            }
            if (extract == null)
            {
                throw new ArgumentNullException(nameof(extract));
            }

            var document = targetPublication.GetDocument(extract.RefMepsDocumentId);

            var multimedia = targetPublication.FindMultimediaForDocument(document, MajorMediaType.Video);
            var title = targetPublication.GetViewTitle(document.MepsDocumentId);

            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(document, targetPublication).ToList());

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return player.CreateLocalDocumentPlayer(targetPublication, mediaCard, document, multimedia, () => markers.Value);
        }

        public async Task<IPlayerViewModel> FromDocumentFinderLink(DocumentFinderLink link, IPublication targetPublication, IDialogInteractionViewModel interactions)
        {
            if(targetPublication == null)
            {
                throw new ArgumentNullException(nameof(targetPublication));
            }
            if(link == null)
            {
                throw new ArgumentNullException(nameof(link));
            }
            if (interactions == null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(new DocumentLocation((uint) targetPublication.PublicationKey.MepsLanguage, (uint) link.MepsDocumentId, null), targetPublication.PublicationKey, interactions, CreateStreamOverCellularGuard(interactions));

            if (!remoteMediaFiles.Any())
            {
                return null;
            }

            string keySymbol = targetPublication.KeySymbol;
            string title = remoteMediaFiles.First().Title;

            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetParagraphMarkers(remoteMediaFiles, link));

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, targetPublication, targetPublication.FindDocumentById(link.MepsDocumentId), title, () => markers.Value.Keys, default), () => CreatePlaylistSelector(title, remoteMediaFiles, targetPublication.PublicationKey.ToPublicationLocation(), link, markers));
        }

        public async Task<IPlayerViewModel> FromDocumentFinderLink(DocumentFinderLink link, ICatalogPublication targetPublication, IDialogInteractionViewModel interactions)
        {
            if (targetPublication == null)
            {
                throw new ArgumentNullException(nameof(targetPublication));
            }
            if (link == null)
            {
                throw new ArgumentNullException(nameof(link));
            }
            if (interactions == null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            var mediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(link.MepsDocumentId, targetPublication, interactions, CreateStreamOverCellularGuard(interactions));

            if (!mediaFiles.Any())
            {
                return null;
            }

            string symbol = targetPublication.KeySymbol;
            string title = mediaFiles.First().Title;

            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetParagraphMarkers(mediaFiles, link));

            var generator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            var streaming = generator.CreateForStreamingMedia(mediaFiles, targetPublication, link, title, () => markers.Value.Keys, default);

            return await generator.CreateSingleDocumentPlayer(streaming, () => CreatePlaylistSelector(title, mediaFiles, targetPublication.GetPublicationKey().ToPublicationLocation(), link, markers));
        }

        public async Task<IPlayerViewModel> FromRemoteExtract(IPublication sourcePublication, Extract extract, IDialogInteractionViewModel interactions)
        {
            var provider = _serviceLocator.GetInstance<IConditionalExecutorProvider>();

            var multimedia = sourcePublication.GetExtractMultimedia(extract);
            var remoteMediaFiles = multimedia == null ? null : await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(multimedia, interactions, provider.CreateStreamSettingsOptionGuard(interactions).Guard);

            if (remoteMediaFiles == null || !remoteMediaFiles.Any())
            {
                return null;
            }

            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetParagraphMarkers(remoteMediaFiles, extract));

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, sourcePublication.GetRefPublication(extract), extract, remoteMediaFiles.First().Title, () => markers.Value.Keys), () => Task.FromResult<IPlaylistSelectorViewModel>(null));
        }

        public async Task<IPlayerViewModel> FromInternalLink(IPublication publication, InternalLink link, IDialogInteractionViewModel interactions)
        {
            var mediaKey = publication.GetMediaKey((int) link.MepsDocumentId, Bradano.RenreRix.Meps.JWMedia.MediaType.Video);

            if (mediaKey == null)
            {
                return null;
            }

            var document = publication.GetDocument(link.MepsDocumentId);

            var multimedia = publication.FindMultimediaForDocument(document, MajorMediaType.Video);

            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(document, publication).ToList());

            var media = await _serviceLocator.GetInstance<IMediaCollection>().GetMediaCardAsync(mediaKey);

            IPlayerViewModel playerViewModel;
            if (media != null)
            {
                playerViewModel = await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateLocalDocumentPlayer(publication, media, document, multimedia, () => markers.Value.ToList());
            }
            else
            {
                var streamGuard = _serviceLocator.GetInstance<IConditionalExecutorProvider>().CreateStreamSettingsOptionGuard(interactions).Guard;

                var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(multimedia, interactions, streamGuard);

                if (remoteMediaFiles == null || !remoteMediaFiles.Any())
                {
                    return null;
                }

                string title = publication.GetViewTitle(document.MepsDocumentId);

                var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

                playerViewModel = await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, publication, document, title, () => markers.Value.Select(marker => marker.Marker)), () => CreatePlaylistSelector(title, remoteMediaFiles, publication, multimedia, () => markers.Value));
            }

            if (playerViewModel == null)
            {
                return null;
            }
            await playerViewModel.LoadAndFocus();

            return playerViewModel;
        }

        #endregion

        #region Mediator

        public Task<IPlayerViewModel> FromInstalledVideoWithoutPublication(IMediaCard mediaCard, IMediaItem mediatorItem, IDialogInteractionViewModel interactions)
        {
            if (mediaCard == null)
            {
                throw new ArgumentNullException(nameof(mediaCard));
            }
            if (mediatorItem == null)
            {
                throw new ArgumentNullException(nameof(mediatorItem));
            }
            if (interactions == null)
            {
                throw new ArgumentNullException(nameof(interactions));
            }

            var title = mediaCard.Title;
            
            return _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateSingleDocumentPlayer(_serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateForLocalMedia(mediaCard, title), async () =>
            {
                var mediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(mediatorItem, interactions, CreateStreamOverCellularGuard(interactions));

                int? docId = mediaFiles.Select(file => file.Markers).FirstOrDefault(markers => markers != null)?.DocumentId;

                if (docId == null)
                {
                    return null;
                }

                int language = (int) _serviceLocator.GetInstance<IMepsUnit>().GetLanguage(mediatorItem.LanguageSymbol).Id;

                return await _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>().CreateAsync(async (playlist, _) =>
                {
                    await _serviceLocator.GetInstance<IPlaylistItemAdder>().AddDocumentPlaylistItemAsync(playlist, new PublicationLocation((uint) language, mediatorItem.PubSymbol, (uint?) mediatorItem.IssueDate), new DocumentLocation((uint) language, (uint) docId, (uint?) mediatorItem.Track), Enumerable.Empty<PlaylistItemParagraphMarker>(), mediaCard.MediaKey.MediaType.ToUserdataType(), title, mediaCard.Duration);
                });
            });
        }

        public Task<IPlayerViewModel> FromInstalledMediatorMedia(IMediaCard mediaCard)
        {
            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return player.CreateSingleDocumentPlayer(player.CreateForLocalMedia(mediaCard, mediaCard.Title), () => Task.FromResult<IPlaylistSelectorViewModel>(null));
        }

        #endregion
    }
}
