/*
 * Describes the downloaded-media page: library items shown in groups, a title, and text for when
 * the list is empty.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaDownloadedViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>, IDownloadedItemsPage
    {
        public string Title { get; }

        public string EmptyStateLabel { get; }
    }
}
