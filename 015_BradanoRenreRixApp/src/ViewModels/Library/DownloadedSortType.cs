/*
 * Lists the orderings for downloaded items: by title, by use frequency in either direction, or by
 * largest size.
 */
namespace Bradano.RenreRix.App.ViewModels.Library
{
    public enum DownloadedSortType
    {
        Title,
        FrequentlyUsed,
        RarelyUsed,
        LargestSize
    }
}
