/*
 * Event arguments naming the child view model that was selected, published by the collection view
 * model when a non-null child is chosen.
 */
using System;
using ReactiveUI;

namespace Bradano.RenreRix.App
{
    public class CollectionViewModelChangeEvent<TViewModel> : EventArgs
        where TViewModel : class
    {
        public CollectionViewModelChangeEvent(TViewModel viewModel)
        {
            SelectedViewModel = viewModel;
        }

        public TViewModel SelectedViewModel
        {
            get;
        }
    }
}
