/*
 * Describes the media launch page: title, a settable subtitle, content language, and three
 * observables that emit the downloads, pending-updates and videos view models to navigate to.
 */
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Library;
using System;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaLaunchViewModel : IDialogInteractionViewModel
    {
        string Title { get; }
        string Subtitle { get; set; }

        IContentLanguageViewModel ContentLanguage { get; }

        IObservable<IMediaDownloadedViewModel> NavigateToDownloads { get; }
        IObservable<IMediaPendingUpdatesViewModel> NavigateToPendingUpdates { get; }
        IObservable<IMediaByTypeViewModel> NavigateToVideos { get; }
    }
}
