using ReactiveUI;
using System;
using System.Reactive;
using Bradano.RenreRix.Forms.ImageLoading;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    /// <summary>
    /// One playlist offered by the selector.
    /// </summary>
    public interface IPlaylistSelectorItemViewModel
        : IImageLoadable
        , IDisposable
    {
        string Title { get; }
        /// <summary>
        /// Adds to this playlist and yields the confirmation view model.
        /// </summary>
        ReactiveCommand<Unit, IAddedToPlaylistViewModel> SelectCommand { get; }
    }
}
