/*
 * Publications grouped as library items for a by-type listing, with a language selector, a title
 * and empty-state text.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsByTypeViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>, ILanguageSelectorPage
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
    }
}
