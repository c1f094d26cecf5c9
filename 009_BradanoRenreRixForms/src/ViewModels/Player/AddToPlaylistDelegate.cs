/*
 * Callback for a chosen playlist; position defaults to null when the caller gives none.
 */
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public delegate void AddToPlaylistDelegate(IPlaylist selectedPlaylist, uint? position = null);
}
