/*
 * Declares a publication entry that the library lists bind to: its titles, language, size,
 * download progress and the visual state of its button. Select and SelectMenu are the user's entry
 * points, and SelectMenu returns the option menu to show. Navigation and share requests leave as
 * observables that the view subscribes to.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications.Toc;

namespace Bradano.RenreRix.App.Publications
{
    /// <summary>
    /// A publication that can be opened, downloaded, updated, shared or deleted.
    /// </summary>
    public interface IPublicationItemViewModel : IDialogInteractionViewModel, INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        string ShortTitle { get; }
        string IssueTitle { get; }
        string LanguageName { get; }
        string FileSizeLabel { get; }
        double DownloadProgress { get; }
        LibraryItemVisualState VisualState { get; }
        IObservable<IPublicationTocViewModel> NavigateToPublication { get; }
        IObservable<IShareLinkViewModel> ShareLink { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
        ReactiveCommand<Unit, ISimpleOptionMenuViewModel> SelectMenu { get; }
    }
}
