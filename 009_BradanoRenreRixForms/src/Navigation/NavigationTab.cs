/*
 * Names five navigation tabs, whose order gives the values 0 to 4.
 */
namespace Bradano.RenreRix.Forms.Navigation
{
    public enum NavigationTab
    {
        Bible,
        Publications,
        Media,
        Playlists,
        Settings
    }
}
