/*
 * Declares the factory contract that builds player view models and single player items from the
 * many places media can be opened. Those places are installed or remote Bible chapters, citations
 * and links; installed or remote publication documents, extracts, internal links and finder links;
 * mediator media; and playlists. Methods returning Task<IPlayerViewModel> produce a complete
 * player asynchronously. The CreateForStreamingMedia, CreateForLocalMedia and
 * CreateForIndependentMedia members instead return one IPlayerItemViewModel, and
 * CreateSingleDocumentPlayer can wrap such an item in a player. Markers come either as ready
 * sequences or as Func delegates that yield them on demand. Most player methods take an
 * IDialogInteractionViewModel, but every overload taking an IMediaCard omits it except
 * FromInstalledVideoWithoutPublication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public interface IPlayerViewModelGenerator
    {
        /// <summary>
        /// Installed Bible chapter players: this overload passes no verse markers, while the next
        /// one receives them already built as JwpubVerseMarkerViewModel values.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledBible(IBible bible, ChapterLocation chapterLocation, IDialogInteractionViewModel interactions);
        Task<IPlayerViewModel> FromInstalledBible(IBible bible, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers, IDialogInteractionViewModel interactions);

        /// <summary>
        /// Chapter overloads that add an IMediaCard and drop the dialog interactions; as with the
        /// pair above, one takes prebuilt verse markers and one does not.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledBibleChapter(IBible bible, IMediaCard mediaCard, ChapterLocation chapterLocation, IEnumerable<JwpubVerseMarkerViewModel> verseMarkers);
        Task<IPlayerViewModel> FromInstalledBibleChapter(IBible bible, IMediaCard mediaCard, ChapterLocation chapterLocation);

        /// <summary>
        /// The chapter is described by a BibleFinderLink rather than a ChapterLocation.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledBibleLink(IBible bible, BibleFinderLink link, IDialogInteractionViewModel interactions);

        /// <summary>
        /// Remote counterparts take no installed IBible: the citation form pairs a
        /// BibleChapterCitation with a LanguageId, and the link form pairs the link with an
        /// ICatalogBible.
        /// </summary>
        Task<IPlayerViewModel> FromRemoteBibleCitation(BibleChapterCitation chapterCitation,
                                                       LanguageId language,
                                                       IDialogInteractionViewModel interactions);
        Task<IPlayerViewModel> FromRemoteBibleLink(ICatalogBible bible, BibleFinderLink link, IDialogInteractionViewModel interactions);

        /// <summary>
        /// Installed document players: this form takes a local IMediaCard and no interactions,
        /// while the next takes a sequence of remote IMediaFile entries plus dialog interactions.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledPublicationDocument(IPublication publication,
                                                                IMediaCard mediaCard,
                                                                Multimedia multimedia,
                                                                Document document);

        Task<IPlayerViewModel> FromInstalledPublication(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                        IPublication publication,
                                                        Multimedia multimedia,
                                                        Document document,
                                                        IDialogInteractionViewModel interactions);

        /// <summary>
        /// Needs only the Multimedia reference, with no publication, document or media card.
        /// </summary>
        Task<IPlayerViewModel> FromRemoteMultimediaReference(Multimedia multimedia, IDialogInteractionViewModel interactions);

        /// <summary>
        /// FromInstalledExtract is overloaded: this form takes dialog interactions, the other takes
        /// an IMediaCard instead and no interactions.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledExtract(IPublication targetPublication,
                                                    Extract extract, IDialogInteractionViewModel interactions);
        /// <summary>
        /// Takes an InternalLink together with an installed IPublication.
        /// </summary>
        Task<IPlayerViewModel> FromInternalLink(IPublication publication,
                                                   InternalLink link, IDialogInteractionViewModel interactions);
        /// <summary>
        /// The two finder link overloads differ only in whether the target publication is an
        /// installed IPublication or an ICatalogPublication.
        /// </summary>
        Task<IPlayerViewModel> FromDocumentFinderLink(DocumentFinderLink link, IPublication targetPublication, IDialogInteractionViewModel interactions);
        Task<IPlayerViewModel> FromDocumentFinderLink(DocumentFinderLink link, ICatalogPublication targetPublication, IDialogInteractionViewModel interactions);

        Task<IPlayerViewModel> FromInstalledExtract(IPublication targetPublication,
                                                    IMediaCard mediaCard,
                                                    Extract extract);

        /// <summary>
        /// The publication here is named the source publication, whereas the installed extract
        /// overloads take a target publication.
        /// </summary>
        Task<IPlayerViewModel> FromRemoteExtract(IPublication sourcePublication, Extract extract, IDialogInteractionViewModel interactions);

        /// <summary>
        /// Mediator media: the installed video form pairs an IMediaCard with its mediator item, the
        /// installed form needs only the card, and the remote form only the item.
        /// </summary>
        Task<IPlayerViewModel> FromInstalledVideoWithoutPublication(IMediaCard mediaCard, Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, IDialogInteractionViewModel interactions);
        Task<IPlayerViewModel> FromInstalledMediatorMedia(IMediaCard mediaCard);
        Task<IPlayerViewModel> FromRemoteMediatorMedia(Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, IDialogInteractionViewModel interactions);

        /// <summary>
        /// The position is an index into playerItems, and 0 starts at the first item. The playMode
        /// sets how playback moves through the list; Default plays them all in order.
        /// </summary>
        IPlayerViewModel CreateForPlaylist(IReadOnlyList<IPlaylistPlayerItemViewModel> playerItems, PlayMode playMode = PlayMode.Default, int position = 0);

        /// <summary>
        /// The only CreateForStreamingMedia overload returning an IObservable instead of a single
        /// item, so callers get the item by subscribing. Every overload shares the remote file
        /// list, a title, a Func that yields markers when called, and an optional clippedDuration
        /// that stays null when not given.
        /// </summary>
        IObservable<IPlayerItemViewModel> CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                                  Multimedia multimedia,
                                                                  string videoTitle,
                                                                  Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                                  TimeSpan? clippedDuration = null);
        /// <summary>
        /// The remaining streaming overloads differ only in what identifies the source. These are a
        /// publication document, a RefPublication extract, a chapter location with language, an
        /// installed Bible chapter, stored userdata locations, a mediator item, or a catalog
        /// publication with a finder link.
        /// </summary>
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     IPublication publication,
                                                     Document document,
                                                     string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     RefPublication refPublication,
                                                     Extract extract,
                                                     string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     ChapterLocation chapterLocation,
                                                     LanguageId language,
                                                     string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     IBible bible,
                                                     ChapterLocation chapterLocation,
                                                     string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        /// <summary>
        /// These two overloads take stored MediatorLocation, PublicationLocation and
        /// DocumentLocation values instead of loaded publication or mediator entities.
        /// </summary>
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     Bradano.Meps.RenreRix.Userdata.Locations.MediatorLocation mediatorLocation,
                                                     string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     Bradano.Meps.RenreRix.Userdata.Locations.PublicationLocation publicationLocation,
                                                     Bradano.Meps.RenreRix.Userdata.Locations.DocumentLocation documentLocation,
                                                     string videoTitle, Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem,
                                                     string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);
        IPlayerItemViewModel CreateForStreamingMedia(IEnumerable<Bradano.Meps.PubMedia.Metadata.IMediaFile> remoteMedia,
                                                     ICatalogPublication publication,
                                                     DocumentFinderLink link, string videoTitle,
                                                     Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                     TimeSpan? clippedDuration = null);

        /// <summary>
        /// Local items are built from an IMediaCard; title and duration default to null. The longer
        /// overload also takes a marker delegate and an observable thumbnail string.
        /// </summary>
        IPlayerItemViewModel CreateForLocalMedia(IMediaCard mediaCard,
                                                 string videoTitle = null,
                                                 TimeSpan? duration = null);
        IPlayerItemViewModel CreateForLocalMedia(IMediaCard mediaCard,
                                                 Func<IEnumerable<IMediaMarkerViewModel>> getMediaMarkers,
                                                 IObservable<string> thumbnail,
                                                 string videoTitle = null,
                                                 TimeSpan? duration = null);

        /// <summary>
        /// Builds an item from a bare Uri with a playback media type, title and a required TimeSpan
        /// duration, with no card, publication or remote file list.
        /// </summary>
        IPlayerItemViewModel CreateForIndependentMedia(Bradano.Meps.RenreRix.Userdata.Playlists.PlaybackMediaType mediaType, Uri uri,
                                                       string title, TimeSpan duration);

        /// <summary>
        /// Unlike the other document overloads, paragraph markers arrive through a delegate of
        /// JwpubParagraphMarkerViewModel values instead of being built by the generator's own
        /// parameters.
        /// </summary>
        Task<IPlayerViewModel> CreateLocalDocumentPlayer(IPublication publication,
                                                         IMediaCard mediaCard,
                                                         Document document,
                                                         Multimedia multimedia,
                                                         Func<IEnumerable<JwpubParagraphMarkerViewModel>> loadMarkers);

        /// <summary>
        /// Wraps an existing player item in a player; the playlist selector comes from an
        /// asynchronous factory delegate, so a selector is produced only when that delegate is run.
        /// </summary>
        Task<IPlayerViewModel> CreateSingleDocumentPlayer(IPlayerItemViewModel playerItem,
                                                          Func<Task<IPlaylistSelectorViewModel>> createPlaylist);
    }
}
