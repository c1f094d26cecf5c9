/*
 * Pairs a player item with adding it to a playlist at an optional position.
 */
using Bradano.RenreRix.App.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public interface ISelectablePlayerItem
    {
        IPlayerItemViewModel PlayerItem { get; }

        void AddToPlaylist(IPlaylist playlist, uint? position = default);
    }
}
