/*
 * One playlist choice with a title and thumbnail; SelectCommand yields an
 * IAddedToPlaylistViewModel, and the item is disposable.
 */
using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.Playlists
{
    public interface IPlaylistSelectorItemViewModel
        : IDisposable
    {
        string Title { get; }
        string Thumbnail { get; }
        ReactiveCommand<Unit, IAddedToPlaylistViewModel> SelectCommand { get; }
    }
}
