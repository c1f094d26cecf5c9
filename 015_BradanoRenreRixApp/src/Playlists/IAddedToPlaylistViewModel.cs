using System;

namespace Bradano.RenreRix.App.Playlists
{
    public interface IAddedToPlaylistViewModel
    {
        IObservable<IPlaylistViewModel> Playlist { get; }
        string AddedToPlaylistLabel { get; }
        string GoToPlaylistLabel { get; }
        string DoneLabel { get; }
    }
}
