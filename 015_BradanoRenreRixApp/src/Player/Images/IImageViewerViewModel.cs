/*
 * Image viewer model with title and image path, whose add-to-playlist command yields a playlist
 * selector model.
 */
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.Player.Images
{
    public interface IImageViewerViewModel
    {
        string Title { get; }
        string ImagePath { get; }
        
        ReactiveCommand<Unit, IPlaylistSelectorViewModel> AddToPlaylistCommand { get; }
    }
}
