/*
 * Exposes one convention day's releases as groups of untyped objects, along with a title, an
 * empty-state label and the content language.
 */
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Publications.Releases;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IConventionDayReleasesViewModel : ICollectionViewModel<ListGroup<object>>
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        IContentLanguageViewModel ContentLanguage { get; }
    }
}
