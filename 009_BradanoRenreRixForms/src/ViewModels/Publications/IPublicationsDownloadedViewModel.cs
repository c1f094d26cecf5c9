/*
 * Downloaded publications as grouped library items, joined with the downloaded-items page
 * contract, plus title and empty-state text.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsDownloadedViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>, IDownloadedItemsPage
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
    }
}
