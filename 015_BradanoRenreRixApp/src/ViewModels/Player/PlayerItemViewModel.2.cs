using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using static System.Reactive.Disposables.Disposable;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public class PlaylistPlayerItemViewModel : IPlaylistPlayerItemViewModel, IDialogInteractionViewModel, IGatekeeperClient
    {
        public PlaylistPlayerItemViewModel(IPlaylistItemViewModel playlistItem, Func<System.Threading.Tasks.Task<ISelectablePlayerItem>> loadPlayerItemAsync)
        {
            PlaylistItem = playlistItem;
            // Replay(1).AutoConnect(1) runs the loader once on the first subscription and replays
            // its single result to every later subscriber, so the load is not repeated per
            // subscriber.
            PlayerItem = Observable.FromAsync(loadPlayerItemAsync)
                .Replay(1).AutoConnect(1);
        }

        /// <summary>
        /// The playlist item associated with this player item.
        /// </summary>
        public IPlaylistItemViewModel PlaylistItem { get; }

        /// <summary>
        /// The player item associated with this playlist item.
        /// </summary>
        public IObservable<ISelectablePlayerItem> PlayerItem { get; }

        /// <summary>
        /// Views handle this interaction to show an informational dialog; it returns nothing.
        /// </summary>
        public ReactiveUI.Interaction<InformDialog, System.Reactive.Unit> Inform { get; } = new ReactiveUI.Interaction<InformDialog, System.Reactive.Unit>();

        /// <summary>
        /// Views handle this interaction to show a prompt and return the option the user picked.
        /// </summary>
        public ReactiveUI.Interaction<PromptDialog, PromptOption> Prompt { get; } = new ReactiveUI.Interaction<PromptDialog, PromptOption>();
    }

    /// <summary>
    /// Wraps a player item together with the delegate that adds it to a playlist.
    /// </summary>
    public sealed class SelectablePlayerItem : ISelectablePlayerItem
    {
        /// <summary>
        /// The method used to request the player item add itself to a playlist at the specified index.
        /// </summary>
        private readonly AddToPlaylistDelegate _addToPlaylist;

        public SelectablePlayerItem(IPlayerItemViewModel playerItem, AddToPlaylistDelegate addToPlaylist)
        {
            _addToPlaylist = addToPlaylist;

            PlayerItem = playerItem;
        }

        /// <summary>
        /// Wrapped media item
        /// </summary>
        public IPlayerItemViewModel PlayerItem { get; }

        /// <summary>
        /// Method used by the interactor when they want to add the player item to a new
        /// playlist.
        /// </summary>
        public void AddToPlaylist(Bradano.Meps.RenreRix.Userdata.Playlists.IPlaylist playlist, uint? position = null)
        {
            // A null position is passed on as is; the delegate decides where such an item goes.
            _addToPlaylist.Invoke(playlist, position);
        }
    }


}
