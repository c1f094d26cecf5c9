/*
 * Declares the contract for a convention releases screen. It exposes grouped launch items and a
 * content language, plus observables that emit the per-day releases view model and a confirmation
 * prompt.
 */
using System;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.ViewModels.Publications.Releases
{
    public interface IConventionReleasesLaunchViewModel : ICollectionViewModel<IListGroup<ILaunchItemViewModel>>
    {
        string Title { get; }
        IContentLanguageViewModel ContentLanguage { get; }
        IObservable<IConventionDayReleasesViewModel> NavigateToReleases { get; }
        IObservable<IConfirmViewModel> ConfirmConventionComplete { get; }
    }
}
