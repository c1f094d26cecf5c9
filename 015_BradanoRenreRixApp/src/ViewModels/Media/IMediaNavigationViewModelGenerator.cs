/*
 * Creates the media section's view models: a launch item with an optional category, the downloaded
 * list, a video category in a given language, and pending updates.
 */
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaNavigationViewModelGenerator
    {
        ILaunchItemViewModel CreateLaunchItem(string title, ICategory category = default);
        IMediaDownloadedViewModel CreateDownloaded();
        IMediaByTypeViewModel CreateVideoCategory(ICategory category, Language contentLanguage);
        IMediaPendingUpdatesViewModel CreatePendingUpdates();
    }
}
