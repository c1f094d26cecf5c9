/*
 * Adds a text filter to the collection view model. FilteredList is rebuilt from ChildViewModels
 * through the Filter extension whenever the filter text or the child collection changes.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Core.Linq;
using Bradano.RenreRix.Core.Utilities;

namespace Bradano.RenreRix.App
{
    public abstract class FilterableCollectionViewModel<TViewModel> : CollectionViewModelBase<TViewModel>,
        IFilterableCollectionViewModel<TViewModel>
        where TViewModel : class, ISearchable<string>
    {
        public FilterableCollectionViewModel()
        {
            // WhenAnyValue also fires once at construction. Adding items to the current collection
            // does not refilter; only replacing ChildViewModels or changing Filter does.
            this.WhenAnyValue(q => q.Filter, q => q.ChildViewModels)
                .Subscribe(q => FilteredList = ChildViewModels.Filter(Filter, false))
                .DisposeWith(Disposables);
        }

        [Reactive]
        public IList<TViewModel> FilteredList
        {
            get;
            private set;
        }

        [Reactive]
        public string SearchHintText
        {
            get;
            protected set;
        }

        [Reactive]
        public string Filter
        {
            get;
            set;
        }
    }
}
