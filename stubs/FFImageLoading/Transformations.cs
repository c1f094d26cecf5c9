// Stand-in for the FFImageLoading.Transformations namespace, which this app's callers import but
// take nothing from.
namespace FFImageLoading.Transformations
{
    internal static class NamespaceMarker
    {
    }
}
