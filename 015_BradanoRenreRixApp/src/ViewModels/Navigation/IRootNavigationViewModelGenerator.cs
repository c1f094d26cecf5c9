/*
 * Creates the root view model of each top-level section: Bible, publications, media and playlists.
 */
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;

namespace Bradano.RenreRix.App.ViewModels.Navigation
{
    public interface IRootNavigationViewModelGenerator
    {
        IBibleViewModel CreateBibleRoot();
        IPublicationsLaunchViewModel CreatePublicationsRoot();
        IMediaLaunchViewModel CreateMediaRoot();
        IPlaylistsLaunchViewModel CreatePlaylistsRoot();
    }
}
