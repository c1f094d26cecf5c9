/*
 * Callback that adds content to the selected playlist, at an optional position that defaults to
 * null.
 */
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public delegate void AddToPlaylistDelegate(IPlaylist selectedPlaylist, uint? position = default);
}
