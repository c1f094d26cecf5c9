/*
 * Lists playlist launch items with page labels, and creates a playlist from a name, returning the
 * new playlist's view model asynchronously.
 */
using ReactiveUI;
using Bradano.RenreRix.Forms.ViewModels.Library;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public interface IPlaylistsLaunchViewModel : ICollectionViewModel<IPlaylistsLaunchItemViewModel>
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
        public string CreatePlaylistLabel { get; }
        Task<IPlaylistViewModel> CreatePlaylistAsync(string newPlaylistName);
    }
}
