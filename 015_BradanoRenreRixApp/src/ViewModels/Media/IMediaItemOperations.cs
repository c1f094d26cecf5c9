/*
 * Gathers the actions a media item offers: creating a streaming or local player, creating a
 * playlist selector for a local card or for remote media files, querying remote media with dialog
 * interactions and an IConditionalExecutor guard, and observing the installed visual state of a
 * media card.
 */
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Player;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Gatekeeper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaItemOperations
    {
        Task<IPlayerViewModel> CreateStreamingPlayer(IDialogInteractionViewModel interactions);
        Task<IPlayerViewModel> CreateLocalPlayer(IMediaCard mediaCard, IDialogInteractionViewModel interactions);
        Task<IPlaylistSelectorViewModel> CreateLocalPlaylistSelector(IMediaCard mediaCard);
        /// <summary>
        /// Takes remote media files, the type QueryRemoteMedia returns, rather than a card.
        /// </summary>
        Task<IPlaylistSelectorViewModel> CreateStreamingPlaylistSelector(IEnumerable<IMediaFile> remoteMedia);

        Task<IEnumerable<IMediaFile>> QueryRemoteMedia(IDialogInteractionViewModel interactions,
            IConditionalExecutor guard);

        IObservable<LibraryItemVisualState> GetInstalledState(IMediaCard mediaCard);
    }
}
