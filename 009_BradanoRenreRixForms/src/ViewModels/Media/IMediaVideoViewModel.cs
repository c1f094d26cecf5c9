/*
 * The video listing as grouped library items with a language selector, a title, and text shown
 * when the list is empty.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaVideoViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>,
                                            ILanguageSelectorPage
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
    }
}
