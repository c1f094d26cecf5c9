/*
 * Exposes downloaded publications as an ObservableCollection of card groups, with Empty and
 * Loading flags, title and empty-state labels, and a command that yields the sort menu view model.
 * Property changes surface through INotifyPropertyChanged, and the view model is disposable.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;
using System;
using System.Reactive.Linq;
using ReactiveUI;
using System.Reactive;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IPublicationsDownloadedViewModel : INotifyPropertyChanged, IDisposable
    {
        string Title { get; }

        string EmptyStateLabel { get; }

        bool Empty { get; }

        bool Loading { get; }

        ObservableCollection<ListGroup<IPublicationCardViewModel>> DownloadedItems { get; }

        ReactiveCommand<Unit, SelectedOptionMenuViewModel> ShowSortMenuCommand { get; }
    }
}
