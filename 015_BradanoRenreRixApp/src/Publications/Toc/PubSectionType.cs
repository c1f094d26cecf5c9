/*
 * Whether a table of contents section shows as a list or a grid.
 */
namespace Bradano.RenreRix.App.Publications.Toc
{
    public enum PubSectionType
    {
        List,
        Grid
    }
}
