using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Bookmarks;
using Bradano.Meps.RenreRix.Userdata.Favorites;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Notes;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.Meps.RenreRix.Userdata
{
    /// <summary>
    /// Entry point to per-user data. Only playlists are kept; the notes, favourites, bookmarks and
    /// per-document members had no implementation and no caller.
    /// </summary>
    public interface IUserdata
    {
        IPlaylistsManager PlaylistCollection { get; }
    }
}
