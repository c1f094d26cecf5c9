/*
 * Builds a single group of downloaded media items whose mediator copy is out of date. It reads the
 * media cards once, pairs each card with the mediator items found for it, keeps only pairs where
 * an item exists and the card reports it out of date, and wraps those in view models. When an
 * item's VisualState reaches Installed, it is taken out of the group, and the group is removed
 * once it is empty. LoadChildrenAsync takes the one list this pipeline produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.JWMedia;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public class MediaPendingUpdatesViewModel : CollectionViewModelBase<ListGroup<IDownloadedMediaItemViewModel>>, IMediaPendingUpdatesViewModel
    {
        public string Title { get; } = AppResources.label_pending_updates;

        public string EmptyStateLabel { get; } = AppResources.messages_no_pending_updates;

        /// <summary>
        /// Cold observable: nothing runs until it is subscribed, and each subscription repeats the
        /// card fetch and attaches the Do handlers again.
        /// </summary>
        private readonly IObservable<IEnumerable<IDownloadedMediaItemViewModel>> _viewModels;

        public MediaPendingUpdatesViewModel(
            Meps.JWMedia.IMediaCollection mediaCollection,
            IRenviniaMediator mediator,
            Services.Library.ILibraryItemViewModelGenerator viewModelGenerator)
        {
            _viewModels = Observable
                .FromAsync(() => mediaCollection.GetMediaCardsAsync(MediaSource.Mediator))
                .SelectMany(cards => cards)
                .SelectMany(card => mediator.FindMediaItem(card)
                    .Select(mediatorItem => (card, mediatorItem)))
                .Select(entry =>
                {
                    var item = entry.mediatorItem;
                    // The null returned here is filtered out next; for example, a card whose item
                    // is current is dropped.
                    if (item is null || !entry.card.IsOutOfDate(item))
                    {
                        return null;
                    }

                    return viewModelGenerator.CreateDownloadedMediaItem(entry.card, item);
                })
                .Where(viewModel => viewModel != null)
                .ToList()
                .Do(viewModels =>
                {
                    // Runs when the list is produced, before LoadChildrenAsync has placed the
                    // group in ChildViewModels, so the handlers below rely on the single group
                    // existing by the time an item reaches Installed.
                    Observable
                        .Merge(viewModels.Select(viewModel => viewModel.MediaItem.ObservableForProperty(vm => vm.VisualState)
                            .Where(change => change.Value == LibraryItemVisualState.Installed)
                            .Select(_ => viewModel)))
                        .Select(updatedViewModel =>
                        {
                            // SingleOrDefault yields null if the group is not placed yet or was
                            // already removed, and throws if more than one group exists.
                            var group = ChildViewModels.SingleOrDefault();
                            // Removing the installed item here shrinks the group before the
                            // emptiness check below.
                            group?.Remove(updatedViewModel);

                            // Returning the group lets the next step remove it from
                            // ChildViewModels once its last item is gone.
                            return group;
                        })
                        .Where(group => group != null && !group.Any())
                        .Select(group => ChildViewModels.Remove(group))
                        .Subscribe();
                });
        }

        protected override async Task<IEnumerable<ListGroup<IDownloadedMediaItemViewModel>>> LoadChildrenAsync()
        {
            // ToList emits only after the whole pipeline completes, so FirstAsync receives one
            // complete list, which may be empty.
            var viewModels = await _viewModels.FirstAsync();

            // An empty list still produces one empty group.
            return new[] {new ListGroup<IDownloadedMediaItemViewModel>(viewModels)};
        }
    }
}
