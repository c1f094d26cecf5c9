/*
 * Names the two places streaming can start from: media categories or the table-of-contents grid.
 */
namespace Bradano.RenreRix.App.ViewModels.Library
{
    public enum StreamingFrom
    {
        MediaCategories,
        TocGrid
    }
}
