/*
 * Describes the table-of-contents view model for one Bible book: a collection of media item view
 * models with async loading and dialog interaction, plus title, book number and chapter count.
 * Observables report pending updates and changes of Bible. Commands open a download-all option
 * menu, a language selector and a share link.
 */
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.Meps.MepsUnit.Entity;
using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public interface IBibleBookTocViewModel : ICollectionViewModel<IMediaItemViewModel>, IAsyncViewModel, IDialogInteractionViewModel
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        int BookNumber { get; }
        int ChapterCount { get; }
        IObservable<bool> HasPendingUpdate { get; }
        ReactiveCommand<Unit, ISimpleOptionMenuViewModel> DownloadAllCommand { get; }
        IObservable<Unit> BibleChanged { get; }
        ReactiveCommand<Unit, IBibleLanguageSelectorViewModel> SelectLanguageCommand { get; }
        ReactiveCommand<Unit, IShareLinkViewModel> ShareLink { get; }
    }
}
