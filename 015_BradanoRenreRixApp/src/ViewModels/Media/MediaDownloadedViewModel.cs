/*
 * Builds the list of downloaded media for one screen and lets the user re-sort it. The constructor
 * fetches media cards once and pairs each card with the item the mediator finds for it. The result
 * is shared as a replayed list, so every sort reuses it without fetching again. Each sort option
 * turns that list into an ordering, and one local helper subscribes to the chosen ordering and
 * replaces the displayed group. A separate watch removes entries whose state returns to Idle and
 * updates the empty flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media.Downloaded;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Mediator;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public class MediaDownloadedViewModel : ReactiveObject, IMediaDownloadedViewModel, IDisposable
    {
        /// <summary>
        /// Holds the connection that feeds the shared list; Dispose ends it.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public MediaDownloadedViewModel(
            IMediaCollection mediaCollection,
            IRenviniaMediator mediator,
            IMepsUnit mepsUnit,
            IPopularityContest popularityContest,
            ILibraryItemViewModelGenerator viewModelGenerator)
        {
            Title = AppResources.label_downloaded;
            EmptyStateLabel = AppResources.message_no_media;
            // Empty and Loading start true, so the view shows a loading state until the first sort
            // emits.
            Empty = true;
            Loading = true;

            if (mediaCollection is null)
                throw new ArgumentNullException(nameof(mediaCollection));

            if (mediator is null)
                throw new ArgumentNullException(nameof(mediator));

            if (mepsUnit is null)
                throw new ArgumentNullException(nameof(mepsUnit));

            if (popularityContest is null)
                throw new ArgumentNullException(nameof(popularityContest));

            if (viewModelGenerator is null)
                throw new ArgumentNullException(nameof(viewModelGenerator));

            // Each card becomes a tuple of view model, media key text and file size. Cards for
            // which the mediator finds no item get a null view model and are dropped. ToList emits
            // one list only after the card fetch and every FindMediaItem sequence complete, and
            // Replay(1) hands that list to each later subscriber.
            var sharedDownloadedMedia =
                Observable.FromAsync(() => mediaCollection.GetMediaCardsAsync(MediaSource.Mediator))
                          .SelectMany(cards => cards)
                          .SelectMany(card =>
                              mediator.FindMediaItem(card)
                                      .Select(item =>
                                          (item is not null
                                           ? viewModelGenerator.CreateDownloadedMediaItem(card, item)
                                           : null,
                                           card.MediaKey.ToString(),
                                           card.FileSize))
                          )
                          .Where(entry => entry.Item1 is not null)
                          .ToList()
                          .Replay(1);

            // Connecting starts the fetch at once, before any sort subscribes. The replay keeps
            // the result for load calls made later from the menu.
            sharedDownloadedMedia.Connect()
                                 .DisposeWith(_disposables);

            // Each entry is watched until its visual state changes to Idle (deleted), then it is
            // removed from the first group and Empty is recomputed; Take(1) ends the watch after
            // one removal.
            sharedDownloadedMedia.SelectMany(entries => entries)
                                 .SelectMany(entry => entry.Item1.ObservableForProperty(vm => vm.MediaItem.VisualState)
                                                           .Where(change => change.Value is LibraryItemVisualState.Idle)
                                                           .Take(1)
                                                           .Select(_ => entry.Item1))
                                 .Do(removedItem => DownloadedItems?.FirstOrDefault()?.Remove(removedItem))
                                 .Subscribe(e => Empty = DownloadedItems?.FirstOrDefault() is null ||
                                                         !DownloadedItems.FirstOrDefault()!.Any());

            // Orders by title with the default string comparer. LINQ ordering is stable, so equal
            // titles keep fetch order.
            IObservable<IEnumerable<IDownloadedMediaItemViewModel>> sortTitle =
                sharedDownloadedMedia.Select(items => from item in items
                                                      orderby item.Item1.MediaItem.Title
                                                      select item.Item1);

            // Each subscription asks the popularity service again, so choosing this sort or the
            // rarely used one reads fresh ranks. Items are matched by media key text, and an item
            // with no rank gets int.MaxValue and sorts last. For example, ranks A=2 and C=1 with B
            // unranked give C, A, B.
            IObservable<IEnumerable<IDownloadedMediaItemViewModel>> sortFrequentlyUsed =
                sharedDownloadedMedia.SelectMany(items =>
                    popularityContest.GetMostPopularItemsAsync(PopularitySort.Cardinal)
                                     .ToObservable()
                                     .Select(rankedItems =>
                                         (from item in items
                                          orderby rankedItems.FirstOrDefault(rankedItem => item.Item2 == rankedItem.ItemKey)?.Rank ?? int.MaxValue
                                          select item.Item1)
                                         .Where(viewModel => viewModel is not null)
                                     )
                );

            // Reverses the same ranking, so unranked items come first.
            IObservable<IEnumerable<IDownloadedMediaItemViewModel>> sortRarelyUsed =
                sortFrequentlyUsed.Select(frequentlyUsed => frequentlyUsed.Reverse());

            // Largest file first, using the tuple's third field.
            IObservable<IEnumerable<IDownloadedMediaItemViewModel>> sortLargestSize =
                sharedDownloadedMedia.Select(items =>
                    from item in items
                    orderby item.Item3 descending
                    select item.Item1);

            IObservable<IEnumerable<IDownloadedMediaItemViewModel>>? currentSort = null;
            IDisposable? currentSortDisposable = null;

            // Replaces the displayed list with the first ordering the given sort emits. The
            // earlier subscription is disposed first, so a slow sort chosen before cannot
            // overwrite a later choice.
            void load(IObservable<IEnumerable<IDownloadedMediaItemViewModel>> load)
            {
                Loading = true;
                currentSort = load;
                currentSortDisposable?.Dispose();
                // Take(1) ends each subscription after one list. Loading and Empty are set before
                // DownloadedItems is replaced with a single group holding the ordered items.
                currentSortDisposable = load
                    .Take(1)
                    .Do(e => Loading = false)
                    .Do(items =>
                        Empty = !items.Any())
                    .Subscribe(items => DownloadedItems = new ObservableCollection<ListGroup<IDownloadedMediaItemViewModel>>
                                {
                                    new ListGroup<IDownloadedMediaItemViewModel>(items)
                                });
            }

            // Each execution builds a new menu whose four options call load with the matching
            // sort.
            ShowSortMenuCommand =
                ReactiveCommand.Create(() => new SelectedOptionMenuViewModel(
                    AppResources.action_sort_by,
                    SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_title, () => load(sortTitle)),
                    SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_frequently_used, () => load(sortFrequentlyUsed)),
                    SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_rarely_used, () => load(sortRarelyUsed)),
                    SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_largest_size, () => load(sortLargestSize))
                ));

            // Title order is the default, and its list appears once the connected fetch completes.
            load(sortTitle);
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        [Reactive] public bool Empty { get; private set; }

        [Reactive] public bool Loading { get; private set; }

        [Reactive] public ObservableCollection<ListGroup<IDownloadedMediaItemViewModel>> DownloadedItems { get; private set; }

        public ReactiveCommand<Unit, SelectedOptionMenuViewModel> ShowSortMenuCommand { get; }

        /// <summary>
        /// Ends the shared list's connection, which stops its source.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
