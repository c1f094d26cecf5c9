/*
 * Declares how playlist view models are created. One asynchronous call builds the view model for a
 * whole IPlaylist, and synchronous methods build the view model for one IPlaylistItem. Every
 * per-item method takes the item and a userdata IFolder. Its remaining parameters name the kind of
 * source: an installed or remote Bible chapter, a chapter clip, a whole or clipped installed
 * document, a remote publication document, a mediator video, a Bible without a publication card,
 * or uncataloged media.
 */
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Media;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public interface IPlaylistViewModelGenerator
    {
        Task<IPlaylistViewModel> CreatePlaylistViewModelAsync(IPlaylist playlist);
        /// <summary>
        /// Whole chapters are given by BookNames and a ChapterNumber, while the clip form below
        /// uses a BibleChapterCitation with BibleCluesInfo.
        /// </summary>
        IPlaylistItemViewModel FromWholeBibleChapter(IPlaylistItem playlistItem,
                                                     IPublicationCard publicationCard,
                                                     BookNames bookNames,
                                                     ChapterNumber chapterNumber,
                                                     IFolder userdataFolder);
        IPlaylistItemViewModel FromBibleChapterClip(IPlaylistItem playlistItem,
                                                    IPublicationCard publicationCard,
                                                    BibleChapterCitation citation,
                                                    BibleCluesInfo clues,
                                                    IFolder userdataFolder);
        /// <summary>
        /// Same book and chapter inputs as the installed form, but with an ICatalogPublication in
        /// place of an IPublicationCard.
        /// </summary>
        IPlaylistItemViewModel FromRemoteBibleChapter(IPlaylistItem playlistItem,
                                                      ICatalogPublication catalogItem,
                                                      BookNames bookNames,
                                                      ChapterNumber chapterNumber,
                                                      IFolder userdataFolder);
        IPlaylistItemViewModel FromWholeDocument(IPlaylistItem playlistItem,
                                                         IPublication publication,
                                                         Document document,
                                                         IFolder userdataFolder);
        /// <summary>
        /// The clip form takes only a MepsDocumentId, whereas the whole-document form takes a
        /// loaded Document.
        /// </summary>
        IPlaylistItemViewModel FromDocumentClip(IPlaylistItem playlistItem,
                                                        IPublication publication,
                                                        MepsDocumentId documentId,
                                                        IFolder userdataFolder);
        IPlaylistItemViewModel FromRemotePublicationDocument(IPlaylistItem playlistItem,
                                                             ICatalogPublication catalogPub,
                                                             IFolder userdataFolder);

        IPlaylistItemViewModel FromMediatorVideo(IPlaylistItem playlistItem,
                                                 IMediaItem mediatorItem,
                                                 IFolder userdataFolder);

        /// <summary>
        /// Takes no publication card or catalog entry, only the book names and chapter number.
        /// </summary>
        IPlaylistItemViewModel FromUnknownBible(IPlaylistItem playlistItem,
                                        BookNames bookNames,
                                        ChapterNumber chapterNumber,
                                        IFolder userdataFolder);
        /// <summary>
        /// The subtitle is optional and defaults to null.
        /// </summary>
        IPlaylistItemViewModel FromUncatalogedMedia(IPlaylistItem playlistItem,
                                                    IFolder userdataFolder,
                                                    string subtitle = null);
    }
}
