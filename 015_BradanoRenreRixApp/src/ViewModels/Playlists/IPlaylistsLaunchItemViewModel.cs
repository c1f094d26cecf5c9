/*
 * Describes one entry in the playlists list: title, icon and background image strings, and
 * commands to select, delete or rename it. RenameCommand takes the new name string and yields a
 * bool. It also implements INavigateTo<IPlaylistViewModel> and IDisposable.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public interface IPlaylistsLaunchItemViewModel : INavigateTo<IPlaylistViewModel>, IDisposable
    {
        string Title { get; }

        string Icon { get; }

        string BackgroundImage { get; }

        ReactiveCommand<Unit, Unit> SelectCommand { get; }

        ReactiveCommand<Unit, Unit> DeleteCommand { get; }

        ReactiveCommand<string, bool> RenameCommand { get; }
    }
}
