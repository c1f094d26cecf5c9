/*
 * Describes a page of media card view models grouped into lists, with a title, an empty-state
 * label and its content language.
 */
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaByTypeViewModel : ICollectionViewModel<ListGroup<IMediaCardViewModel>>
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        IContentLanguageViewModel ContentLanguage { get; }
    }
}
