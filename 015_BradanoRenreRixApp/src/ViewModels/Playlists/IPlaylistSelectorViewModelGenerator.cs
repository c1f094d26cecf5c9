/*
 * Asynchronously builds a playlist selector, given the AddToPlaylistDelegate to call once a
 * playlist is selected.
 */
using Bradano.RenreRix.App.ViewModels.Player;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public interface IPlaylistSelectorViewModelGenerator
    {
        Task<IPlaylistSelectorViewModel> CreateAsync(AddToPlaylistDelegate onPlaylistSelected);
    }
}
