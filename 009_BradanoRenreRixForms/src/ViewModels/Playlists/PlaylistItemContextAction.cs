/*
 * The actions that can be applied to a playlist item.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public enum PlaylistItemContextAction
    {
        AddToPlaylist,
        Duplicate,
        Delete,
        Rename,
        Trim,
        Ungroup,
    }
}
