using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Bookmarks;
using Bradano.Meps.RenreRix.Userdata.Favorites;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Notes;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.Meps.RenreRix.Userdata
{
    /// <summary>
    /// Entry point to per-user data: the managers for each feature, plus per-document access for
    /// marks and notes.
    /// </summary>
    public interface IUserdata
    {
        IPlaylistsManager PlaylistCollection { get; }
        INotesManager NoteCollection { get; }
        IFavoritesManager FavoritesCollection { get; }
        IBookmarkManager BookmarkManager { get; }
        Task<IUserdataDocument> GetDocumentAsync(PublicationLocation publication, DocumentLocation document);
        Task<IUserdataDocument> GetBibleChapterAsync(BibleChapterLocation location);
    }
}
