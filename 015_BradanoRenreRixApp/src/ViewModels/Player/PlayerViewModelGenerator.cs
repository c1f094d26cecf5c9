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

        public async Task<IPlayerViewModel> FromRemoteBibleLink(ICatalogBible bible, BibleFinderLink link, IDialogInteractionViewModel interactions)
        {
            var locations = TranslationUnitLocations.GetSourceUnits(await bible.ResolveAsync());

            var chapterNumber = new ChapterNumberLocation(new BookNumber((uint) link.BookNumber), (uint) link.ChapterNumber);

            var (contextMapping, offset) = locations.Publication.FindContextAndOffset(chapterNumber);

            var contextTranslate = TranslateContext.Default
                .With(new LocalTranslationsProvider(locations.Publication.Data))
                .With(new SourceLanguage(bible.LanguageSymbol));

            var chapterContext = RandomAccessContext<ChapterNumberLocation>.Create(contextMapping, contextTranslate);

            var chapter = await chapterContext.GetLocationAt(offset);

            return new PlayerViewModel(new BibleViewModel(CreateLoader(chapter, locations)));
        }

        public async Task<IPlayerViewModel> FromRemoteBibleCitation(BibleChapterCitation chapterCitation, LanguageId language, IDialogInteractionViewModel interactions)
        {
            var streamSettingsOptionGuard = _serviceLocator.GetInstance<IConditionalExecutorProvider>().CreateStreamSettingsOptionGuard(interactions).Guard;

            var access = _serviceLocator.GetInstance<ICitationResolver>();
            var downloads = _serviceLocator.GetInstance<IJwDownloadService<IJwDownloadRequest>>();

            var request = new JwDownloadRequest(new CitationCoordinates(chapterCitation.ChapterCitation, language, ""), false);

            var (response, cited) = await access.ResolveChapterCitation(request, streamSettingsOptionGuard);

            var download = downloads.Start(request, response);
            var loader = _serviceLocator.GetInstance<IBiblePageLoaderFactory>().CreateForMediaApiBible(cited, download, Observable.Never<ScreenDimensions>());

            return new PlayerViewModel(new BibleViewModel(loader));
        }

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
            var multimediaGuard = provider.CreateDocumentMultimediaGuard(interactions).Guard;

            switch (multimedia.CategoryType)
            {
                case CategoryType.VIDEO:
                    if (multimediaGuard(multimedia.PubSymbol))
                    {
                        var media = _serviceLocator.GetInstance<IMediaResolver>().GetM3U8MediaUrl(multimedia.MultimediaId, multimedia.Track, streamSettingsOptionGuard);

                        return await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateSingleDocumentPlayer(_serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateForStreamingMedia(multimedia.PubSymbol, multimedia.Title, TimeSpan.FromSeconds(multimedia.Duration), multimedia.FilePath, false, async () =>
                        {
                            return await media;
                        }), () =>
                        {
                            return Task.FromResult<IPlaylistSelectorViewModel>(null);
                        });
                    }

                    break;
                case CategoryType.AUDIO:
                    if (multimediaGuard(multimedia.PubSymbol))
                    {
                        var audio = _serviceLocator.GetInstance<IMediaResolver>().GetM3U8MediaUrl(multimedia.MultimediaId, multimedia.Track, streamSettingsOptionGuard);

                        return await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateSingleDocumentPlayer(_serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateForStreamingMedia(multimedia.PubSymbol, multimedia.Title, TimeSpan.FromSeconds(multimedia.Duration), multimedia.FilePath, true, async () =>
                        {
                            return await audio;
                        }), () =>
                        {
                            return Task.FromResult<IPlaylistSelectorViewModel>(null);
                        });
                    }

                    break;
            }
            return null;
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

            return player.CreateSingleDocumentPlayer(player.CreateForLocalMedia(mediaCard, () => markers.Value.Select(marker => marker.Marker), Observable.Defer(() => Observable.Return(multimedia?.MultimediaId.ToString()
#if WINDOWS_UWP || ANDROID || __IOS__ || __MACOS__ || BRADANO_CLI
                , GlobalConstants.DefaultScheduler
#endif
                )), title), () => CreatePlaylistSelector(title, targetPublication.GetMediaKey(document, MediaType.VIDEO).Yield(), targetPublication, multimedia, () => markers.Value));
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

            var remoteMediaFiles = await _serviceLocator.GetInstance<IPubMediaLibraryQueries>().Query(link.MepsDocumentId, targetPublication, interactions, CreateStreamOverCellularGuard(interactions));

            if (!remoteMediaFiles.Any())
            {
                return null;
            }

            string keySymbol = targetPublication.KeySymbol;
            string title = remoteMediaFiles.First().Title;

            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetLibraryMediaMarkerViewModels(link.Context, keySymbol));

            var player = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();

            return await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, targetPublication, link, title, () => markers.Value.Keys, default), () => CreatePlaylistSelector(title, remoteMediaFiles, targetPublication, markers));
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

            var markers = new Lazy<IReadOnlyDictionary<IMediaMarkerViewModel, PlaylistItemParagraphMarker>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetLibraryMediaMarkerViewModels(link.Context, symbol));

            var generator = _serviceLocator.GetInstance<IPlayerViewModelGenerator>();
            var streaming = generator.CreateForStreamingMedia(mediaFiles, targetPublication, link, title, () => markers.Value.Keys, default);

            return await generator.CreateSingleDocumentPlayer(streaming, () => CreatePlaylistSelector(title, mediaFiles, targetPublication, markers));
        }

        public async Task<IPlayerViewModel> FromRemoteExtract(IPublication sourcePublication, Extract extract, IDialogInteractionViewModel interactions)
        {
            var provider = _serviceLocator.GetInstance<IConditionalExecutorProvider>();

            var multimedia = await CoreExtractQueries.GetExtractedVideoAsync(sourcePublication, extract, interactions, provider.CreateStreamSettingsOptionGuard(interactions).Guard, provider.CreateDocumentMultimediaGuard(interactions).Guard);

            return multimedia == null ? null : await FromRemoteMultimediaReference(multimedia, interactions);
        }

        public async Task<IPlayerViewModel> FromInternalLink(IPublication publication, InternalLink link, IDialogInteractionViewModel interactions)
        {
            var mediaKey = publication.GetMediaKey((int) link.MepsDocumentId, MediaType.VIDEO);

            if (mediaKey == null)
            {
                return null;
            }

            var document = publication.GetDocument(link.MepsDocumentId);

            var multimedia = publication.FindMultimediaForDocument(document, MajorMediaType.Video);

            var markers = new Lazy<IEnumerable<JwpubParagraphMarkerViewModel>>(() => _serviceLocator.GetInstance<IMediaMarkerViewModelGenerator>().GetMediaMarkerViewModels(document, publication).ToList());

            var media = await _serviceLocator.GetInstance<IMediaCollection>().GetMediaCardAsync(mediaKey);

            IPlayerViewModel pvm;
            if (media != null)
            {
                pvm = await _serviceLocator.GetInstance<IPlayerViewModelGenerator>().CreateLocalDocumentPlayer(publication, media, document, multimedia, () => markers.Value.ToList());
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

                pvm = await player.CreateSingleDocumentPlayer(player.CreateForStreamingMedia(remoteMediaFiles, publication, document, title, () => markers.Value.Select(marker => marker.Marker)), () => CreatePlaylistSelector(title, remoteMediaFiles, publication, multimedia, () => markers.Value));
            }

            if (pvm == null)
            {
                return null;
            }
            await pvm.LoadAndFocus();

            return pvm;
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
