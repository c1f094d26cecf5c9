/*
 * Describes the downloaded-media page: grouped downloaded item view models in an observable
 * collection, empty and loading flags, and a command that produces the sort option menu. It raises
 * property change notifications and is disposable, so its owner has to dispose it when finished.
 */
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Interaction;
using ReactiveUI;
using System;
using System.Reactive;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaDownloadedViewModel : INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        bool Empty { get; }
        bool Loading { get; }

        ObservableCollection<ListGroup<IDownloadedMediaItemViewModel>> DownloadedItems { get; }
        ReactiveCommand<Unit, SelectedOptionMenuViewModel> ShowSortMenuCommand { get; }
    }
}
