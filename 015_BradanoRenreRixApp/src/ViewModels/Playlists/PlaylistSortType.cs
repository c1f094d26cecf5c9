/*
 * Three playlist sort orders: by title, frequently used or rarely used.
 */
namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public enum PlaylistSortType
    {
        Title = 0,
        FrequentlyUsed = 1,
        RarelyUsed = 2
    }
}
