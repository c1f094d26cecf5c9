/*
 * Collection view model that also exposes a filter string, search hint text and the filtered list
 * of children.
 */
using System.Collections.Generic;
using System.Reactive;
using Bradano.RenreRix.Core.Utilities;

namespace Bradano.RenreRix.App
{
    public interface IFilterableCollectionViewModel<TViewModel> : ICollectionViewModel<TViewModel> where TViewModel : class
    {
        IList<TViewModel> FilteredList { get; }
        string SearchHintText { get; }
        string Filter { get; }
    }
}
