using System;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <summary>
    /// Resources associated with an item in a playlist.
    /// </summary>
    public sealed class PlaylistItemInfo : IDisposable
    {
        /// <summary>
        /// Subscriptions tied to this playlist item; callers add to this set and disposing the info
        /// releases all of them together.
        /// </summary>
        public CompositeDisposable Disposables { get; } = new CompositeDisposable();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PlaylistItemInfo(IPlaylistItemViewModel playlistItemViewModel,
                         IPlaylistPlayerItemViewModel playlistPlayerItem,
                         IPlaylistItem model)
        {
            PlaylistItemViewModel = playlistItemViewModel;
            PlaylistPlayerItem = playlistPlayerItem;
            Model = model;
        }

        /// <summary>
        /// Item in the playlist.
        /// </summary>
        public IPlaylistItemViewModel PlaylistItemViewModel { get; }

        /// <summary>
        /// Player item associated with the playlist item.
        /// </summary>
        public IPlaylistPlayerItemViewModel PlaylistPlayerItem { get; }

        /// <summary>
        /// Entity model of the item in the playlist.
        /// </summary>
        public IPlaylistItem Model { get; }

        /// <inheritdoc />
        public void Dispose()
        {
            // Only the collected subscriptions are disposed; the view models and model passed in
            // are not disposed here.
            Disposables.Dispose();
        }
    }
}
