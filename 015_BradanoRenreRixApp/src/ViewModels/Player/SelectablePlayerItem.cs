/*
 * Wraps a player item together with the delegate that adds it to a playlist, forwarding each
 * request to that delegate.
 */
using Bradano.RenreRix.App.Player;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed class SelectablePlayerItem : ISelectablePlayerItem
    {
        private readonly AddToPlaylistDelegate _addToPlaylist;

        public SelectablePlayerItem(IPlayerItemViewModel playerItem, AddToPlaylistDelegate addToPlaylist)
        {
            _addToPlaylist = addToPlaylist;

            PlayerItem = playerItem;
        }

        public IPlayerItemViewModel PlayerItem { get; }

        /// <summary>
        /// A null position is passed through as is; its meaning is up to the supplied delegate.
        /// </summary>
        public void AddToPlaylist(IPlaylist playlist, uint? position = null)
        {
            _addToPlaylist(playlist, position);
        }
    }
}
