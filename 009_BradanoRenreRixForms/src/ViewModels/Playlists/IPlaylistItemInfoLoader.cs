/*
 * Asynchronously builds the info a view model needs for one item of a given playlist.
 */
using Bradano.Meps.RenreRix.Userdata.Playlists;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public interface IPlaylistItemInfoLoader
    {
        public Task<PlaylistItemInfo> CreateItemViewModelInfoAsync(IPlaylist playlist, IPlaylistItem item);
    }
}
