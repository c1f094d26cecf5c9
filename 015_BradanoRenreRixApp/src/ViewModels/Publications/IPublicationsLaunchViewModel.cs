/*
 * Declares contracts for a publications start screen and for a screen listing publications with
 * pending updates. Both expose grouped items through ICollectionViewModel. The start screen also
 * exposes observables that each emit the view model of the screen to open next.
 */
using System;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Publications.Releases;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public interface IPublicationsLaunchViewModel : ICollectionViewModel<IListGroup<ILaunchItemViewModel>>
    {
        string Title { get; }
        string Subtitle { get; }
        IContentLanguageViewModel ContentLanguage { get; }
        /// <summary>
        /// Each emitted value is the target screen's view model, so a view that subscribes receives
        /// the model to navigate to.
        /// </summary>
        IObservable<IPublicationsByTypeViewModel> NavigateToByType { get; }
        IObservable<IPublicationsDownloadedViewModel> NavigateToDownloads { get; }
        IObservable<IPublicationsPendingUpdatesViewModel> NavigateToPendingUpdates { get; }
        IObservable<IConventionReleasesLaunchViewModel> NavigateToReleases { get; }
        IObservable<IPeriodicalYearsLaunchViewModel> NavigateToPeriodicalYears { get; }
    }

    public interface IPublicationsPendingUpdatesViewModel : ICollectionViewModel<ListGroup<IPublicationCardViewModel>>
    {
        string Title { get; }
        string EmptyStateLabel { get; }
    }
}
