/*
 * Grouped library items with pending updates, plus title and empty-state text, with no language
 * selector or downloaded-items contract.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaPendingUpdatesViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>
    {
        public string Title { get; }

        public string EmptyStateLabel { get; }
    }
}
