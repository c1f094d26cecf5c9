/*
 * Orders playlists by title or by how often they are used.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public enum PlaylistSortType
    {
        Title,
        FrequentlyUsed,
        RarelyUsed,
    }
}
