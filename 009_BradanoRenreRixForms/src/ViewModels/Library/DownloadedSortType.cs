/*
 * Orders for downloaded items: by title, use or size.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Library
{
    public enum DownloadedSortType
    {
        Title,
        FrequentlyUsed,
        RarelyUsed,
        LargestSize,
    }
}
