/*
 * Carries the player view model and trim-mode flag for navigating to the playlist player. A null
 * player throws at construction.
 */
using System;
using Bradano.RenreRix.App.Player;

namespace Bradano.RenreRix.App.Playlists
{
    public sealed class NavigateToPlaylistPlayerArgs
    {
        public NavigateToPlaylistPlayerArgs(IPlayerViewModel player, bool openInTrim)
        {
            Player = player ?? throw new ArgumentNullException(nameof(player));
            OpenInTrimMode = openInTrim;
        }

        public IPlayerViewModel Player { get; }
        public bool OpenInTrimMode { get; }
    }
}
