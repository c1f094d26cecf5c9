/*
 * Asynchronously loads the PlaylistItemInfo for an item, given a playlist and that item.
 */
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public interface IPlaylistItemInfoLoader
    {
        Task<PlaylistItemInfo> CreateItemViewModelInfoAsync(IPlaylist playlist, IPlaylistItem item);
    }
}
