/*
 * Page model for one Bible book, built as a collection of library media items with dialog
 * interactions. It adds title, empty-state text, book number and chapter count, language-selector
 * and download-all menus anchored to a toolbar item, and an observable pending-update flag.
 */
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Bible
{
    public interface IBibleBookPageViewModel : ICollectionViewModel<ILibraryMediaItemViewModel>, IDialogInteractionViewModel
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        int BookNumber { get; }
        int ChapterCount { get; }
        System.Threading.Tasks.Task ShowLanguageSelectorAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex);
        System.Threading.Tasks.Task ShowDownloadAllMenuAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex);
        System.IObservable<bool> HasPendingUpdate { get; }
    }
}
