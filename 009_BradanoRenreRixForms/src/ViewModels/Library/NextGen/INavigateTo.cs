/*
 * Emits the view models to navigate to.
 */
using System;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public interface INavigateTo<TViewModel>
    {
        IObservable<TViewModel> NavigateTo { get; }
    }
}
