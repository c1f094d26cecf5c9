/*
 * Describes the pending-updates page as a grouped collection of downloaded media item view models,
 * with a title and an empty-state label.
 */
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Interaction;
using ReactiveUI;
using System.Reactive;


namespace Bradano.RenreRix.App.ViewModels.Media
{
    public interface IMediaPendingUpdatesViewModel : ICollectionViewModel<ListGroup<IDownloadedMediaItemViewModel>>
    {
        string Title { get; }
        string EmptyStateLabel { get; }
    }
}
