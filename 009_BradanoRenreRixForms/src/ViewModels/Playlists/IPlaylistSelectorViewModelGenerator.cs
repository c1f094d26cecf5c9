/*
 * Asynchronously creates a playlist selector from a callback of type AddToPlaylistDelegate.
 */
using Bradano.RenreRix.Forms.ViewModels.Player;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public interface IPlaylistSelectorViewModelGenerator
    {
        System.Threading.Tasks.Task<IPlaylistSelectorViewModel> CreateAsync(AddToPlaylistDelegate onPlaylistSelected);
    }
}
