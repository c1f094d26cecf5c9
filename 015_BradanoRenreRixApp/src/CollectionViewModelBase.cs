/*
 * Holds a list of child view models with one selected child, and keeps the selection, the position
 * and the next/previous flags in step through property observers set up in the constructor. A
 * subclass supplies LoadChildrenAsync; TryLoadingAsync runs it and assigns ChildViewModels, which
 * sets the loaded flags and resolves any selection made earlier. After loading, each selection of
 * a non-null child is published on SelectedViewModelChangeEvents. Adds and removes on the loaded
 * collection are forwarded on CollectionChangedEvents. Dispose ends every subscription and
 * disposes the children that are IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;

namespace Bradano.RenreRix.App
{
    public abstract class CollectionViewModelBase<TViewModel> : ReactiveUI.ReactiveObject, ICollectionViewModel<TViewModel>
        where TViewModel : class
    {
        /// <summary>
        /// Position used when no child is selected, matching what IndexOf returns for a missing
        /// item.
        /// </summary>
        public const int InvalidPosition = -1;

        private readonly ISubject<System.Collections.Specialized.NotifyCollectionChangedEventArgs> _collectionChangedEventsSubject;
        private readonly ISubject<CollectionViewModelChangeEvent<TViewModel>> _selectedViewModelChangeEventsSubject;

        private TViewModel _selectedChild;
        private ObservableCollection<TViewModel> _childViewModels;
        private IDisposable _collectionChangedSubscription;
        /// <summary>
        /// Starts at -1 to match the empty selection.
        /// </summary>
        private int _currentPosition = InvalidPosition;
        private bool _canSelectNext;
        private bool _canSelectPrevious;
        private bool _hasLoaded;
        /// <summary>
        /// Starts true and is cleared in the same step that sets HasLoaded.
        /// </summary>
        private bool _hasNotLoaded = true;
        private bool _isLoading;
        private bool _isEmpty;

        protected CollectionViewModelBase()
        {
            _childViewModels = new ObservableCollection<TViewModel>();

            // Synchronize serialises OnNext calls, so events pushed from different threads reach
            // subscribers one at a time.
            _collectionChangedEventsSubject = Subject.Synchronize(
                new Subject<System.Collections.Specialized.NotifyCollectionChangedEventArgs>());

            _selectedViewModelChangeEventsSubject = Subject.Synchronize(
                new Subject<CollectionViewModelChangeEvent<TViewModel>>());

            // SelectCommand does not touch SelectedChild; it hands the given child straight to
            // OnSelectedAsync, which publishes it.
            SelectCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<TViewModel,Unit>(
                vm => OnSelectedAsync(vm).ToObservable());

            SelectedViewModelChangeEvents = _selectedViewModelChangeEventsSubject.AsObservable();

            CollectionChangedEvents = _collectionChangedEventsSubject.AsObservable();

            Disposables = new CompositeDisposable();

            CanLoad = true;

            // Setting SelectedChild updates CurrentPosition, which in turn reassigns SelectedChild
            // from the list; RaiseAndSetIfChanged stops the loop once both agree. A child not in
            // the list gives IndexOf -1, which clears the selection.
            // While the first load runs, a selection waits for the loaded list (see ChildViewModels below).
            this.ObservableForProperty(q => q.SelectedChild)
                .Where(_ => HasLoaded || !IsLoading)
                .Select(async e =>
                {
                    // The base OnSelectedAsync completes at once, so the event is published before
                    // Subscribe below updates CurrentPosition. Before the first load, no event is
                    // published.
                    if (HasLoaded)
                        await OnSelectedAsync(_selectedChild);

                })
                .Subscribe(_ => CurrentPosition = _childViewModels.IndexOf(_selectedChild))
                .DisposeWith(Disposables);

            this.ObservableForProperty(q => q.CurrentPosition)
                .Where(_ => HasLoaded || !IsLoading)
                .Subscribe(_ =>
                {
                    // With three children, position 2 selects the last one, enables previous and
                    // disables next. A position of -1, or any other out-of-range value, clears the
                    // selection and both flags.
                    if (_currentPosition >= 0 && _currentPosition < _childViewModels.Count)
                    {
                        var child = _childViewModels[_currentPosition];
                        SelectedChild = child;
                        CanSelectPrevious = _currentPosition > 0;
                        CanSelectNext = _currentPosition < _childViewModels.Count - 1;
                    }
                    else
                    {
                        SelectedChild = default;
                        CanSelectNext = false;
                        CanSelectPrevious = false;
                    }
                })
                .DisposeWith(Disposables);

            this.ObservableForProperty(q => q.ChildViewModels)
                .Subscribe(_ =>
                {
                    // Runs whenever ChildViewModels is replaced, which TryLoadingAsync does while
                    // IsLoading is still true. HasLoaded is set first so that the position and
                    // selection observers accept the changes below.
                    HasLoaded = true;
                    HasNotLoaded = false;
                    IsEmpty = _childViewModels.Count == 0;
                    // With no selection, next is possible from two children up. The
                    // CurrentPosition assignment below recomputes this when a child is selected.
                    CanSelectNext = _childViewModels.Count > 1;
                    OnChildrenLoaded(_childViewModels);
                    // A child selected while loading takes its place in the loaded list.
                    CurrentPosition = _childViewModels.IndexOf(_selectedChild);
                })
                .DisposeWith(Disposables);
        }

        public ObservableCollection<TViewModel> ChildViewModels
        {
            get => _childViewModels;
            protected set => this.RaiseAndSetIfChanged(ref _childViewModels, value);
        }

        public TViewModel SelectedChild
        {
            get => _selectedChild;
            set => this.RaiseAndSetIfChanged(ref _selectedChild, value);
        }

        public int CurrentPosition
        {
            get => _currentPosition;
            set => this.RaiseAndSetIfChanged(ref _currentPosition, value);
        }

        public ReactiveUI.ReactiveCommand<TViewModel, Unit> SelectCommand
        {
            get;
        }

        public IObservable<System.Collections.Specialized.NotifyCollectionChangedEventArgs> CollectionChangedEvents
        {
            get;
        }

        public IObservable<CollectionViewModelChangeEvent<TViewModel>> SelectedViewModelChangeEvents
        {
            get;
        }

        protected CompositeDisposable Disposables
        {
            get;
        }

        public bool CanSelectNext
        {
            get => _canSelectNext;
            protected set => this.RaiseAndSetIfChanged(ref _canSelectNext, value);
        }

        public bool CanSelectPrevious
        {
            get => _canSelectPrevious;
            protected set => this.RaiseAndSetIfChanged(ref _canSelectPrevious, value);
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            internal set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
        }

        public bool CanLoad
        {
            get;
            internal set;
        }

        public bool HasLoaded
        {
            get => _hasLoaded;
            internal set => this.RaiseAndSetIfChanged(ref _hasLoaded, value);
        }

        public bool HasNotLoaded
        {
            get => _hasNotLoaded;
            internal set => this.RaiseAndSetIfChanged(ref _hasNotLoaded, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public void SelectNext()
        {
            if (CanSelectNext)
            {
                // From no selection (-1) with two or more children, CanSelectNext is true after a
                // load, so this picks index 0.
                SelectedChild = ChildViewModels[CurrentPosition + 1];
            }
        }

        public void SelectPrevious()
        {
            if (CanSelectPrevious)
            {
                SelectedChild = ChildViewModels[CurrentPosition - 1];
            }
        }

        public async Task TryLoadingAsync()
        {
            if (!CanLoad)
            {
                return;
            }

            // CanLoad is cleared before the await, so a second call returns at once, even one made
            // while the first is still running.
            CanLoad = false;

            IsLoading = true;

            var childViewModels = await LoadChildrenAsync();
            // Assigning the property fires the ChildViewModels observer in the constructor before
            // IsLoading goes back to false.
            ChildViewModels = new ObservableCollection<TViewModel>(childViewModels);
            IsLoading = false;
        }

        protected virtual Task OnSelectedAsync(TViewModel childViewModel)
        {
            // A cleared selection, such as the one made when the position leaves the list, is not
            // published.
            if (childViewModel != null)
            {
                _selectedViewModelChangeEventsSubject.OnNext(new CollectionViewModelChangeEvent<TViewModel>(childViewModel));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only one collection is watched at a time; the subscription to the previous collection is
        /// disposed before the new one is watched. Children added or removed later update IsEmpty
        /// and CanSelectNext as a load does.
        /// </summary>
        protected virtual void OnChildrenLoaded(ObservableCollection<TViewModel> childViewModels)
        {
            _collectionChangedSubscription?.Dispose();

            _collectionChangedSubscription = Observable
                .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    handler => childViewModels.CollectionChanged += handler,
                    handler => childViewModels.CollectionChanged -= handler)
                .Do(_ =>
                {
                    IsEmpty = childViewModels.Count == 0;
                    // With no selection, three children still allow next; at position 1 of two
                    // children, 1 < 1 gives false.
                    CanSelectNext = _currentPosition == InvalidPosition
                        ? childViewModels.Count > 1
                        : _currentPosition < childViewModels.Count - 1;
                })
                .Subscribe(e => _collectionChangedEventsSubject.OnNext(e.EventArgs))
                .DisposeWith(Disposables);
        }

        /// <summary>
        /// TryLoadingAsync calls this and copies the returned sequence into a new
        /// ObservableCollection.
        /// </summary>
        protected abstract Task<IEnumerable<TViewModel>> LoadChildrenAsync();

        public void Dispose()
        {
            // OnDisposing runs while the subscriptions are still live. After that the
            // subscriptions end and each child that implements IDisposable is disposed.
            OnDisposing();

            Disposables.Dispose();

            foreach (var child in _childViewModels)
            {
                if (child is IDisposable d)
                    d.Dispose();
            }
        }

        protected virtual void OnDisposing()
        {
        }
    }
}
