/*
 * Builds the view models shown in the library: publication items and cards (catalog-backed or
 * sideloaded), publication language rows, media items for Bible chapters, documents and mediator
 * entries, songbook entries, and home-screen meeting items. Each factory resolves its
 * collaborators from the service locator per call and wires them into a new view model. Several
 * factories build on one another: language rows and cards wrap an item from CreatePublication or
 * CreateDownloadedPublication, and TOC documents wrap CreateDocument. Some view models receive
 * this generator itself so they can create nested items later. Songbook entries carry a replayed
 * duration stream that only subscribes to its source when the item's activation callback runs.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.Services.Images;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.Services.Meps.Images;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.Home;
using PublicationLanguageItemViewModel = Bradano.RenreRix.App.ViewModels.Publications.PublicationLanguageItemViewModel;
using PublicationItemViewModel = Bradano.RenreRix.App.ViewModels.Publications.PublicationItemViewModel;
using PublicationCardViewModel = Bradano.RenreRix.App.ViewModels.Publications.PublicationCardViewModel;
using MediaItemViewModel = Bradano.RenreRix.App.ViewModels.Media.MediaItemViewModel;
using Bradano.RenreRix.Services.Mediator;
using static Bradano.RenreRix.Meps.JWMedia.MediaKeys;

namespace Bradano.RenreRix.App.Services.Library
{
    /// <summary>
    /// Holds no state apart from the locator, so one instance can serve any number of callers.
    /// </summary>
    public sealed class LibraryItemViewModelGenerator : ILibraryItemViewModelGenerator
    {
        /// <summary>
        /// Shorthand service locator.
        /// </summary>
        readonly CommonServiceLocator.IServiceLocator _serviceLocator;

        public LibraryItemViewModelGenerator(CommonServiceLocator.IServiceLocator serviceLocator = null)
        {
            // Falls back to the ambient ServiceLocator.Current, captured once at construction,
            // when no locator is supplied.
            _serviceLocator = serviceLocator ?? CommonServiceLocator.ServiceLocator.Current;
        }

        public IPublicationItemViewModel CreatePublication(ICatalogPublication catalogItem)
        {
            // The view model is built from the catalog entry, and all ten services are resolved
            // afresh on each call.
            return PublicationItemViewModel.FromCatalogedPublication(
                catalogItem,
                _serviceLocator.GetInstance<IMepsUnit>(),
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                _serviceLocator.GetInstance<IBibleService>(),
                _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>());
        }

        public IPublicationItemViewModel CreateDownloadedPublication(IPublicationCard publicationCard, ICatalogPublication catalogItem = null)
        {
            // A null catalog item means the publication is known only from its downloaded card, so
            // the view model is built from that card alone.
            if (catalogItem == null)
            {
                return PublicationItemViewModel.FromUncatalogedSideload(
                    publicationCard,
                    _serviceLocator.GetInstance<IMepsUnit>(),
                    _serviceLocator.GetInstance<IInstallationTracker>(),
                    _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                    _serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>(),
                    _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                    _serviceLocator.GetInstance<IBibleService>(),
                    _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                    _serviceLocator.GetInstance<IMediaCollection>(),
                    _serviceLocator.GetInstance<ILibraryInstallationService>());
            }
            // When a catalog entry exists it takes precedence, and the card argument is not used
            // at all on this path.
            return PublicationItemViewModel.FromCatalogedPublication(
                catalogItem,
                _serviceLocator.GetInstance<IMepsUnit>(),
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                _serviceLocator.GetInstance<IBibleService>(),
                _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>());
        }

        public IPublicationLanguageItemViewModel CreatePublicationLanguage(ICatalogPublication catalogItem)
        {
            // The language row wraps a full publication item from CreatePublication, so choosing
            // the row can act on that publication.
            return PublicationLanguageItemViewModel.FromCatalogedPublication(
                catalogItem,
                publication: CreatePublication(catalogItem),
                mepsUnit: _serviceLocator.GetInstance<IMepsUnit>());
        }

        public IPublicationLanguageItemViewModel CreatePublicationLanguage(IPublicationCard card)
        {
            // Calls CreateDownloadedPublication without a catalog item, so this overload always
            // takes the uncataloged sideload path.
            var publication = CreateDownloadedPublication(card);

            return PublicationLanguageItemViewModel.FromSideloadedPublication(
                card,
                publication,
                _serviceLocator.GetInstance<IMepsUnit>());
        }

        public IMediaItemViewModel CreateBibleChapterGridItem(IBible bible, ChapterLocation chapterLocation, Multimedia multimedia, IEnumerable<IMediaFile> remoteMedia)
        {
            // The unit resolved here feeds only the language-name lookup; the constructor
            // arguments below resolve it again.
            IMepsUnit mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();
            // The key combines the multimedia entry with the chapter location, so each chapter of
            // a book gets its own key.
            var mediaKey = MediaKeys.ToMediaKey(multimedia, chapterLocation);

            // The title is just the chapter number as text, so chapter 3 shows as "3". The
            // share-link lambda resolves the share generator only when invoked, using the Bible's
            // language with the book and chapter numbers.
            var chapterMediaItem = new MediaItemViewModel(
                chapterLocation.ChapterNumber.ToString(),
                GetLanguageName(mediaKey, mepsUnit),
                mediaKey,
                MediaSource.Jwpub,
                StreamingFrom.TocGrid,
                ImportableMediaItem.Create(multimedia, chapterLocation,
                    _serviceLocator.GetInstance<IMepsUnit>(),
                    _serviceLocator.GetInstance<IFileStorage>(),
                    _serviceLocator.GetInstance<IPreferences>(),
                    _serviceLocator.GetInstance<IMediaSideloader>()),
                new BibleChapterItemOperations(
                    bible,
                    chapterLocation,
                    remoteMedia,
                    _serviceLocator.GetInstance<IPlayerViewModelGenerator>(),
                    _serviceLocator.GetInstance<Services.PubMedia.IPubMediaLibraryQueries>(),
                    _serviceLocator.GetInstance<IMepsUnit>(),
                    _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlaylistItemAdder>()),
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                _serviceLocator.GetInstance<ICoachingTipCoordinator>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                () => _serviceLocator.GetInstance<IShareViewModelGenerator>().CreateShareBibleChapterLink(bible.PublicationKey.MepsLanguage, chapterLocation.BookNumber, chapterLocation.ChapterNumber),
                _serviceLocator.GetInstance<IFileStorage>());

            return chapterMediaItem;
        }

        public IMediaItemViewModel CreateDocument(string title, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations)
        {
            // The unit is resolved for the language-name lookup only; the arguments below resolve
            // it again.
            IMepsUnit mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();
            // Unlike the Bible chapter case, the key comes from the multimedia entry alone, with
            // no chapter location.
            MediaKey.Builder mediaKey = MediaKeys.GetMediaKeyBuilder(multimedia);

            // This item is tagged as streamed from media categories rather than the TOC grid. Its
            // share link uses the document's language index, cast to int, and its document id.
            var featureMediaItem = new MediaItemViewModel(
                title,
                GetLanguageName(mediaKey, mepsUnit),
                mediaKey,
                MediaSource.Jwpub,
                StreamingFrom.MediaCategories,
                ImportableMediaItem.Create(multimedia,
                    _serviceLocator.GetInstance<IMepsUnit>(),
                    _serviceLocator.GetInstance<IFileStorage>(),
                    _serviceLocator.GetInstance<IPreferences>(),
                    _serviceLocator.GetInstance<IMediaSideloader>()),
                new MultimediaItemOperations(
                    publication, document, multimedia, remoteOperations,
                    _serviceLocator.GetInstance<IPlaylistItemAdder>(),
                    _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlayerViewModelGenerator>(),
                    _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                    _serviceLocator.GetInstance<ISettings>()),
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                _serviceLocator.GetInstance<ICoachingTipCoordinator>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                () => _serviceLocator.GetInstance<IShareViewModelGenerator>().CreateShareDocumentLink(title, (int)document.MepsLanguageIndex, document.MepsDocumentId),
                _serviceLocator.GetInstance<IFileStorage>());

            return featureMediaItem;
        }

        public IMediaItemViewModel CreateMediatorItem(IMediaItem mediatorItem)
        {
            IMepsUnit mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();
            // The key is derived from the mediator item and the unit rather than from a
            // publication's multimedia entry.
            MediaKey.Builder mediaKeyBuilder = mediatorItem.ToMediaKey(_serviceLocator.GetInstance<IMepsUnit>());

            // The last argument is an async lookup for a locally sideloaded file; it rebuilds the
            // media key from the mediator item each time it runs, rather than reusing the builder
            // above.
            var mediatorMediaItem = new MediaItemViewModel(
                mediatorItem.Title,
                GetLanguageName(mediaKeyBuilder, mepsUnit),
                mediaKeyBuilder,
                MediaSource.Mediator,
                StreamingFrom.TocGrid,
                ImportableMediaItem.Create(mediatorItem, mepsUnit,
                    _serviceLocator.GetInstance<IFileStorage>(),
                    _serviceLocator.GetInstance<IPreferences>(),
                    _serviceLocator.GetInstance<IMediaSideloader>()),
                new MediatorItemOperations(
                    mediatorItem,
                    mepsUnit,
                    _serviceLocator.GetInstance<Meps.JWPub.IPublicationCollection>(),
                    _serviceLocator.GetInstance<Services.PubMedia.IPubMediaLibraryQueries>(),
                    _serviceLocator.GetInstance<IPlayerViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlaylistItemAdder>()),
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                _serviceLocator.GetInstance<ICoachingTipCoordinator>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                () => _serviceLocator.GetInstance<IShareViewModelGenerator>().CreateShareMediatorLink(mediatorItem),
                _serviceLocator.GetInstance<IFileStorage>(),
                async () => await _serviceLocator.GetInstance<IMediaSideloader>()
                .FindMediatorMultimediaFileAsync(mediatorItem.ToMediaKey(_serviceLocator.GetInstance<IMepsUnit>()), mediatorItem));

            return mediatorMediaItem;
        }

        public IDownloadedMediaItemViewModel CreateDownloadedMediaItem(IMediaCard mediaCard, IMediaItem mediaItem)
        {
            // Passes this generator so the downloaded item can create further view models through
            // the same factories.
            return new DownloadedMediaItemViewModel(mediaCard, mediaItem,
                _serviceLocator.GetInstance<IMepsUnit>(),
                this,
                _serviceLocator.GetInstance<IRemoteImageCache>());
        }

        public IMediaCardViewModel CreateMediatorVideoItem(IMediaItem mediatorItem, bool useSquareImage = false)
        {
            // The image-shape flag is passed straight through; callers that omit it get the
            // default, non-square image.
            var cardViewModel = new MediatorVideoItemViewModel(mediatorItem, useSquareImage,
                this,
                _serviceLocator.GetInstance<IRemoteImageCache>());

            return cardViewModel;
        }

        public IMediaCardViewModel CreateMediaCard(IMediaItem mediatorItem)
        {
            // Passes this generator, like the other card types, so the card can build the media
            // item it opens.
            return new MediaCardViewModel(mediatorItem, this, _serviceLocator.GetInstance<IRemoteImageCache>());
        }

        public IDocumentMediaItemViewModel CreateNumericSongbookDocument(string title, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations)
        {
            // Numeric songbook entries have no feature title or image. Their duration stream emits
            // a single null once connected, so no remote duration lookup is made.
            return CreateSongbookDocument(title,
                null,
                null,
                publication,
                document,
                multimedia,
                Observable.Return<double?>(null).Replay(1),
                remoteOperations);
        }

        public IDocumentMediaItemViewModel CreateSongbookTocDocument(string title, string featureTitle, string imagePath, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations)
        {
            // Defer postpones the call to GetDuration until the stream is subscribed. Replay(1)
            // makes it subscribe only on Connect, which happens in the activation callback, and
            // lets later subscribers receive the last duration.
            return CreateSongbookDocument(title,
                featureTitle,
                imagePath,
                publication,
                document,
                multimedia,
                Observable.Defer(() => remoteOperations.GetDuration(multimedia)).Replay(1),
                remoteOperations);
        }

        public IDocumentMediaItemViewModel CreateTocDocument(string title, string featureTitle, string imagePath, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations)
        {
            // A plain TOC document passes GetDuration's result directly, without the
            // defer-and-replay wrapping the songbook entries use. It wraps the item from
            // CreateDocument, and its activation callback does nothing.
            return new DocumentMediaItemViewModel(imagePath, featureTitle,
                duration: remoteOperations.GetDuration(multimedia),
                CreateDocument(title, publication, document, multimedia, remoteOperations),
                () => { });
        }

        public IPublicationCardViewModel CreatePublicationCard(ICatalogPublication catalogItem)
        {
            // The card wraps an item from CreatePublication, so the card and the item it opens
            // come from the same catalog entry.
            return PublicationCardViewModel.FromCatalogedPublication(
                catalogItem,
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<IImageLocatorService>(),
                publicationItem: CreatePublication(catalogItem));
        }

        public IPublicationCardViewModel CreateDownloadedPublicationCard(IPublicationCard card, ICatalogPublication catalogItem = null)
        {
            // When a catalog entry is supplied, the card is ignored and the result matches
            // CreatePublicationCard.
            if (catalogItem != null)
            {
                return CreatePublicationCard(catalogItem);
            }

            // Without a catalog entry, both the card and its inner item are built from the
            // downloaded card.
            return PublicationCardViewModel.FromUncatalogedSideload(
                card,
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<IImageLocatorService>(),
                CreateDownloadedPublication(card));
        }

        public IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel CreateLifeAndMinistryMeeting(DateTime targetDate, Bradano.Meps.MepsUnit.Entity.LanguageId language)
        {
            // The item generator is resolved from the locator rather than passing this. It is this
            // same object only if the container returns it.
            return Bradano.RenreRix.App.ViewModels.Home.Meetings.MeetingsItemViewModel.CreateLifeAndMinistryMeeting(targetDate, language,
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IRemoteMediaOperationsGenerator>(),
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<Meps.JWPub.IPublicationCollection>(),
                _serviceLocator.GetInstance<IInstallationTracker>());
        }

        public IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel CreateBradanoMeeting(DateTime targetDate, Bradano.Meps.MepsUnit.Entity.LanguageId language)
        {
            // Takes the same five services as the life and ministry meeting; only the static
            // factory called differs.
            return Bradano.RenreRix.App.ViewModels.Home.Meetings.MeetingsItemViewModel.CreateBradanoMeeting(targetDate, language,
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IRemoteMediaOperationsGenerator>(),
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<Meps.JWPub.IPublicationCollection>(),
                _serviceLocator.GetInstance<IInstallationTracker>());
        }

        /// <summary>
        /// Both songbook variants share this method; they differ only in the title fields and the
        /// duration stream they pass in.
        /// </summary>
        IDocumentMediaItemViewModel CreateSongbookDocument(string title, string featureTitle, string imagePath, IPublication publication, Document document, Multimedia multimedia, IConnectableObservable<double?> duration, IRemoteMediaOperations remoteOperations)
        {
            // The operations object is kept in a local because the activation callback below must
            // call it after construction.
            var mediaOperations = new SongbookMediaItemOperations(
                    publication, multimedia, document, remoteOperations,
                    _serviceLocator.GetInstance<IPlayerViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlaylistSelectorViewModelGenerator>(),
                    _serviceLocator.GetInstance<IPlaylistItemAdder>(),
                    _serviceLocator.GetInstance<IConditionalExecutorProvider>());
            // The unit is resolved once here and reused for the language name and the importable
            // item.
            IMepsUnit mepsUnit = _serviceLocator.GetInstance<IMepsUnit>();
            // As in CreateDocument, the key comes from the multimedia entry alone.
            MediaKey.Builder mediaKey = MediaKeys.GetMediaKeyBuilder(multimedia);

            // The final lambda is the activation callback. Until it runs, the duration stream has
            // not subscribed to its source and update checks stay disabled.
            return new DocumentMediaItemViewModel(
                imagePath,
                featureTitle,
                duration,
                new MediaItemViewModel(title, GetLanguageName(mediaKey, mepsUnit),
                    mediaKey,
                    MediaSource.Mediator,
                    StreamingFrom.TocGrid,
                    ImportableMediaItem.Create(multimedia,
                    mepsUnit,
                    _serviceLocator.GetInstance<IFileStorage>(),
                    _serviceLocator.GetInstance<IPreferences>(),
                    _serviceLocator.GetInstance<IMediaSideloader>()),
                    mediaOperations, _serviceLocator.GetInstance<IInstallationTracker>(),
                    _serviceLocator.GetInstance<Prism.Events.IEventAggregator>(),
                    _serviceLocator.GetInstance<ICoachingTipCoordinator>(),
                    _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                    _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                () => _serviceLocator.GetInstance<IShareViewModelGenerator>().CreateShareDocumentLink(title, (int)document.MepsLanguageIndex, document.MepsDocumentId),
                _serviceLocator.GetInstance<IFileStorage>()),
                () =>
                {
                    // Update checking is enabled first, then the duration stream is connected.
                    mediaOperations.EnableUpdateCheck();
                    // Connecting makes the replayed stream subscribe to its source: for TOC
                    // songbooks this triggers GetDuration, and for numeric ones it emits the
                    // single null.
                    duration.Connect();
                });
        }

        static string GetLanguageName(MediaKey mediaKey, IMepsUnit mepsUnit)
        {
            // Looks up the language by the key's MEPS language index in the unit.
            var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage);
            if (language == null)
            {
                // An index the unit does not know gives an empty name rather than an exception, so
                // the item simply shows no language label.
                return string.Empty;
            }
            // Returns the language's name localized for the current UI language, not the
            // language's own name for itself.
            return MepsUnit.MepsUnitEx.GetLocalizedUiLanguageName(mepsUnit, language);
        }
    }
}
