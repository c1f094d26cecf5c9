/*
 * Publications with pending updates as grouped library items, with title and empty-state text but
 * no language selector.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsPendingUpdatesViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
    }
}
