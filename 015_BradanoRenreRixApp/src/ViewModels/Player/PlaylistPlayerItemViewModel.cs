/*
 * Pairs a playlist item with a deferred load of its selectable player item, and supplies the
 * inform and prompt interactions that code loading or playing the item can raise.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

using ReactiveUI;

using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public class PlaylistPlayerItemViewModel : IPlaylistPlayerItemViewModel, IDialogInteractionViewModel
    {
        public PlaylistPlayerItemViewModel(IPlaylistItemViewModel playlistItem, Func<Task<ISelectablePlayerItem>> loadPlayerItemAsync)
        {
            PlaylistItem = playlistItem;
            // FromAsync calls the loader once per subscription, so nothing loads until subscribed
            // and each subscriber triggers its own load.
            PlayerItem = Observable.FromAsync(loadPlayerItemAsync);
        }

        public ReactiveUI.Interaction<InformDialog, Unit> Inform { get; } = new ReactiveUI.Interaction<InformDialog, Unit>();

        public IPlaylistItemViewModel PlaylistItem { get; }

        public IObservable<ISelectablePlayerItem> PlayerItem { get; }

        public ReactiveUI.Interaction<PromptDialog, PromptOption> Prompt { get; } = new ReactiveUI.Interaction<PromptDialog, PromptOption>();
    }
}
