/*
 * Convention release publications as grouped library items, with a language selector, a title and
 * text for an empty list.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Media;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsConventionReleasesViewModel : ICollectionViewModel<ListGroup<ILibraryItemViewModel>>, ILanguageSelectorPage
    {
        public string Title { get; }
        public string EmptyStateLabel { get; }
    }
}
