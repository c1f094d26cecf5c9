/*
 * Asynchronously builds an IPlaylistViewModel for the IPlaylist passed in.
 */
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public interface IPlaylistViewModelGenerator
    {
        System.Threading.Tasks.Task<IPlaylistViewModel> CreatePlaylistViewModelAsync(IPlaylist playlist);
    }
}
