using System;
using Bradano.RenreRix.Forms.ViewModels.Player;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public sealed class NavigateToPlaylistPlayerArgs
    {
        public NavigateToPlaylistPlayerArgs(IPlayerViewModel player, bool openInTrim)
        {
            // Player is required; a null throws at construction rather than later at navigation.
            Player = player ?? throw new ArgumentNullException(nameof(player));
            OpenInTrimMode = openInTrim;
        }

        public IPlayerViewModel Player { get; }
        public bool OpenInTrimMode { get; }
    }
}
