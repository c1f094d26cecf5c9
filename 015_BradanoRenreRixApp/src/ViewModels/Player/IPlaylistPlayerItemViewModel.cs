using System;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    /// <summary>
    /// Represents a player item that is part of a playlist view
    /// </summary>
    public interface IPlaylistPlayerItemViewModel : IDialogInteractionViewModel
    {
        IPlaylistItemViewModel PlaylistItem { get; }

        /// <summary>
        /// This is observable because the playable item is produced after the playlist entry is
        /// shown.
        /// </summary>
        IObservable<ISelectablePlayerItem> PlayerItem { get; }
    }
}
