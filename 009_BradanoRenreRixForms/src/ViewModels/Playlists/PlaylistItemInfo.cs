/*
 * Groups the view model, player item and model for one playlist item with a CompositeDisposable.
 * Subscriptions tied to the item end when it is disposed.
 */
using System;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public sealed class PlaylistItemInfo : IDisposable
    {
        /// <summary>
        /// Callers add per-item subscriptions here. Disposing the info disposes only these, not the
        /// three held references.
        /// </summary>
        public CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public PlaylistItemInfo(IPlaylistItemViewModel playlistItemViewModel,
            IPlaylistPlayerItemViewModel playlistPlayerItem, IPlaylistItem model)
        {
            PlaylistItemViewModel = playlistItemViewModel;
            PlaylistPlayerItem = playlistPlayerItem;
            Model = model;
        }

        public IPlaylistItemViewModel PlaylistItemViewModel { get; }
        public IPlaylistPlayerItemViewModel PlaylistPlayerItem { get; }
        public IPlaylistItem Model { get; }

        public void Dispose()
        {
            Disposables.Dispose();
        }
    }
}
