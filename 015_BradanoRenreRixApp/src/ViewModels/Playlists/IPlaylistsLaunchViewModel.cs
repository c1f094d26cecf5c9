/*
 * Collects playlist launch items with title, empty-state and create labels, and asynchronously
 * creates a playlist from a name, returning its view model.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public interface IPlaylistsLaunchViewModel : ICollectionViewModel<IPlaylistsLaunchItemViewModel>
    {
        string Title { get; }

        string EmptyStateLabel { get; }

        string CreatePlaylistLabel { get; }

        Task<IPlaylistViewModel> CreatePlaylistAsync(string newPlaylistName);
    }
}
