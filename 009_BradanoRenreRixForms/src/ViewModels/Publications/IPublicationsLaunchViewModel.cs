/*
 * The publications launch page: grouped entries, a language selector, a title and a subtitle.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public interface IPublicationsLaunchViewModel : ICollectionViewModel<IListGroup>, ILanguageSelectorPage
    {
        string Title { get; }
        string Subtitle { get; }
    }
}
