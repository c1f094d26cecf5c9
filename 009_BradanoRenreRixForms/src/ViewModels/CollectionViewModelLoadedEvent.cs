/*
 * Event arguments that carry the read-only list of loaded child view models, set once in the
 * constructor and exposed with no setter.
 */
using System;
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public class CollectionViewModelLoadedEvent<TViewModel> : EventArgs
        where TViewModel : class
    {
        public CollectionViewModelLoadedEvent(IReadOnlyList<TViewModel> childViewModels)
        {
            ChildViewModels = childViewModels;
        }

        public IReadOnlyList<TViewModel> ChildViewModels
        {
            get;
        }
    }
}
