/*
 * Generic contract for view models that emit a target view model whenever navigation should occur.
 */
using System;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface INavigateTo<TViewModel>
    {
        IObservable<TViewModel> NavigateTo { get; }
    }
}
