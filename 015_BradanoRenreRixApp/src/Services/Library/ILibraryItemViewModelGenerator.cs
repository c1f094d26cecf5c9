/*
 * Builds view models for library items from catalog entries, installed cards, Bible chapters,
 * publication documents, mediator items and meeting dates. Publication builders come in
 * catalog-based and installed-card-based forms. Media builders return item, card, downloaded or
 * document-specific view model types depending on the method.
 */
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.Mediator.Entity;
using System;
using System.Collections.Generic;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.Services.Library
{
    public interface ILibraryItemViewModelGenerator
    {
        IPublicationItemViewModel CreatePublication(ICatalogPublication catalogItem);
        IPublicationCardViewModel CreatePublicationCard(ICatalogPublication catalogItem);
        /// <summary>
        /// The downloaded variants start from an installed card and take the catalog entry as an
        /// optional extra that defaults to null.
        /// </summary>
        IPublicationItemViewModel CreateDownloadedPublication(IPublicationCard publicationCard, ICatalogPublication catalogItem = null);
        IPublicationCardViewModel CreateDownloadedPublicationCard(IPublicationCard publicationCard, ICatalogPublication catalogItem = null);
        /// <summary>
        /// Two overloads build a language item, one from catalog data and one from an installed
        /// publication card.
        /// </summary>
        IPublicationLanguageItemViewModel CreatePublicationLanguage(ICatalogPublication catalogItem);
        IPublicationLanguageItemViewModel CreatePublicationLanguage(IPublicationCard installedPublication);
        /// <summary>
        /// A chapter grid item combines the Bible, the chapter location, its multimedia entry and
        /// the remote media files offered for it.
        /// </summary>
        IMediaItemViewModel CreateBibleChapterGridItem(IBible bible, ChapterLocation chapterLocation, Multimedia multimedia, IEnumerable<IMediaFile> remoteMedia);
        /// <summary>
        /// The four document builders share title, publication, document, multimedia and remote
        /// operation arguments. The Toc and SongbookToc variants add a feature title and image
        /// path, and three of the four return IDocumentMediaItemViewModel.
        /// </summary>
        IMediaItemViewModel CreateDocument(string title, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations);
        IDocumentMediaItemViewModel CreateNumericSongbookDocument(string title, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations);
        IDocumentMediaItemViewModel CreateSongbookTocDocument(string title, string featureTitle, string imagePath, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations);
        IDocumentMediaItemViewModel CreateTocDocument(string title, string featureTitle, string imagePath, IPublication publication, Document document, Multimedia multimedia, IRemoteMediaOperations remoteOperations);
        /// <summary>
        /// A mediator item can become a plain item, a video card with useSquareImage false unless
        /// passed, a downloaded item paired with its installed card, or a media card.
        /// </summary>
        IMediaItemViewModel CreateMediatorItem(IMediaItem mediatorItem);
        IMediaCardViewModel CreateMediatorVideoItem(IMediaItem mediatorItem, bool useSquareImage = false);
        IDownloadedMediaItemViewModel CreateDownloadedMediaItem(IMediaCard mediaCard, IMediaItem mediatorItem);
        IMediaCardViewModel CreateMediaCard(IMediaItem mediatorItem);
        /// <summary>
        /// Both meeting builders take a target date and a LanguageId and return the meetings-item
        /// type nested in IHomeViewModel's meetings section.
        /// </summary>
        IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel CreateLifeAndMinistryMeeting(DateTime targetDate, LanguageId language);
        IHomeViewModel.IMeetingsSectionViewModel.IMeetingsItemViewModel CreateBradanoMeeting(DateTime targetDate, LanguageId language);
    }
}
