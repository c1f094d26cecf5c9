/*
 * A playlist entry on the playlists launch page: it loads an image, navigates to an
 * IPlaylistViewModel, and offers delete and rename commands, where RenameCommand takes the new
 * name and returns a bool.
 */
using ReactiveUI;
using System.Reactive;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public interface IPlaylistsLaunchItemViewModel
        : ILaunchItemViewModel
        , IImageLoadable
        , INavigateTo<IPlaylistViewModel>
    {
        ReactiveCommand<Unit, Unit> DeleteCommand { get; }
        ReactiveCommand<string, bool> RenameCommand { get; }
    }
}
