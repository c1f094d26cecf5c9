// Stand-in for the Rg.Plugins.Popup.Extensions namespace, which this app's callers import but
// take nothing from.
namespace Rg.Plugins.Popup.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
