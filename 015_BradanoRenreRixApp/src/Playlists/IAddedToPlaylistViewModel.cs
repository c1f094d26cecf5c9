/*
 * Confirmation after adding to a playlist, with labels and an observable of the playlist's view
 * model.
 */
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
