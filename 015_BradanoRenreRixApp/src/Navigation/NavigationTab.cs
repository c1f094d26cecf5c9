/*
 * Six named values, one per navigation tab, numbered zero to five in declaration order.
 */
namespace Bradano.RenreRix.App.Navigation
{
    public enum NavigationTab
    {
        Home,
        Bible,
        Publications,
        Media,
        Playlists,
        Settings
    }
}
