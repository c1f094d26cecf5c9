/*
 * Pairs a playlist item with an observable stream of selectable player items, each exposing its
 * player view model and an AddToPlaylist call that takes a playlist and an optional position. It
 * also takes part in dialogs and gatekeeper checks.
 */
using System;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public interface IPlaylistPlayerItemViewModel
        : IDialogInteractionViewModel
        , IGatekeeperClient
    {
        IPlaylistItemViewModel PlaylistItem { get; }
        IObservable<ISelectablePlayerItem> PlayerItem { get; }
    }

    public interface ISelectablePlayerItem
    {
        IPlayerItemViewModel PlayerItem { get; }
        void AddToPlaylist(IPlaylist playlist, uint? position = null);
    }
}
