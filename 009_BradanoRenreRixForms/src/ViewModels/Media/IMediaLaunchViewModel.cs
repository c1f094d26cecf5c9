/*
 * The media launch page: grouped list entries, a language selector, and a title and subtitle.
 */
using Bradano.RenreRix.Forms.ViewModels.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaLaunchViewModel : ICollectionViewModel<IListGroup>, ILanguageSelectorPage
    {
        public string Title { get; }
        public string Subtitle { get; }
    }
}
