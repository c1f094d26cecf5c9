/*
 * Library item for a publication, searchable by string, with an open command, a publication key
 * and display strings for short and issue titles, placeholder image, language and file size.
 */
using ReactiveUI;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Forms.Interactions;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public interface ILibraryPublicationItemViewModel : ILibraryItemViewModel, ISearchable<string>
    {
        ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Open { get; }
        IPublicationKey PublicationKey { get; }
        string ShortTitle { get; }
        string IssueTitle { get; }
        string PlaceholderImagePath { get; }
        string LanguageName { get; }
        string FileSizeLabel { get; }
    }
}
