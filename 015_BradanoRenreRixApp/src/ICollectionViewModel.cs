/*
 * Asynchronously loaded collection of reference-type child view models, with a selected child, a
 * current position, next and previous stepping, and Rx streams of collection and selection
 * changes. Load state is reported three ways: CanLoad, HasLoaded and HasNotLoaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;

namespace Bradano.RenreRix.App
{
    public interface ICollectionViewModel<TViewModel> : IAsyncViewModel where TViewModel : class
    {
        IObservable<System.Collections.Specialized.NotifyCollectionChangedEventArgs> CollectionChangedEvents { get; }
        IObservable<CollectionViewModelChangeEvent<TViewModel>> SelectedViewModelChangeEvents { get; }
        ObservableCollection<TViewModel> ChildViewModels { get; }
        int CurrentPosition { get; set; }
        TViewModel SelectedChild { get; set; }
        /// <summary>
        /// Command whose parameter is the child to select.
        /// </summary>
        ReactiveCommand<TViewModel, Unit> SelectCommand { get; }
        bool CanSelectNext { get; }
        bool CanSelectPrevious { get; }
        bool IsEmpty { get; }
        bool CanLoad { get; }
        bool HasLoaded { get; }
        bool HasNotLoaded { get; }
        void SelectNext();
        void SelectPrevious();
    }
}
