/*
 * Builds the list of installed publication cards and keeps it in one of four orders. The
 * constructor pairs each installed card with its catalog entry, and the title, use and size orders
 * are derived from that pairing. Because FromAsync starts fresh on each subscription, every sort
 * reloads the cards and the catalog entries. The local load function subscribes to one sort, takes
 * its first result and publishes it as a single group, updating Empty and Loading. Both
 * installation updates and the sort menu go through load, and currentSort remembers the last order
 * so that a reload keeps it.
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
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
	public class PublicationsDownloadedViewModel : ReactiveObject, IPublicationsDownloadedViewModel, IDisposable
	{
		/// <summary>
		/// Holds the installation-update subscription, which Dispose releases.
		/// </summary>
		private CompositeDisposable _disposables;
		private bool _empty;
		private bool _loading;
		private ObservableCollection<ListGroup<IPublicationCardViewModel>> _downloadedItems;

		/// <summary>
		/// The installed publications in one group, first by title; the sort menu reorders them by
		/// use or by size. Each completed publication install, sideloads included, reloads the list
		/// in the current order.
		/// </summary>
		public PublicationsDownloadedViewModel(
			IPublicationCollection publicationCollection,
			IMediaCollection mediaCollection,
			ICatalogClient catalogClient,
			ILibraryInstallationService libraryInstallationService,
			IPopularityContest popularityContest,
			ILibraryItemViewModelGenerator viewModelGenerator)
		{
			_disposables = new CompositeDisposable();
			Title = AppResources.label_downloaded;
			EmptyStateLabel = AppResources.messages_empty_downloads;
			// Both flags start true, so the view shows loading until the first sort delivers its
			// result.
			Empty = true;
			Loading = true;

			// Each card is paired with its catalog entry, when the catalog has one, so the card
			// shows the catalog's image and update state.
			IObservable<IReadOnlyList<(IPublicationCardViewModel viewModel, IPublicationCard card)>> downloaded =
				Observable.FromAsync(() => publicationCollection.GetPublicationCardsAsync())
					.SelectMany(cards => catalogClient.CurrentCatalog.Take(1)
						.SelectMany(catalog => cards.ToObservable()
							.SelectMany(card => catalog.FindPublication(card).Take(1).DefaultIfEmpty()
								.Select(catalogItem => (viewModelGenerator.CreateDownloadedPublicationCard(card, catalogItem), card)))
							.ToList()))
					.Select(entries => (IReadOnlyList<(IPublicationCardViewModel, IPublicationCard)>)entries.ToList());

			// Titles are compared ordinally after StripPunctuation, so the comparison is
			// case-sensitive: "Zeta" sorts before "alpha" because 'Z' (90) is less than 'a' (97).
			IObservable<IEnumerable<IPublicationCardViewModel>> sortTitle =
				downloaded.Select(entries => entries
					.OrderBy(entry => entry.card.Title, Comparer<string>.Create((t1, t2) => string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())))
					.Select(entry => entry.viewModel));

			// Each entry looks up its rank by the string form of its PublicationKey, and an
			// unranked entry gets int.MaxValue. OrderBy is stable, so unranked entries follow all
			// ranked ones in their existing order, for example ranks 1, 3, then unranked.
			IObservable<IEnumerable<IPublicationCardViewModel>> sortFrequentlyUsed =
				downloaded.SelectMany(entries => popularityContest.GetMostPopularItemsAsync(PopularitySort.Cardinal)
					.ToObservable()
					.Select(rankedItems => entries
						.OrderBy(entry => rankedItems.FirstOrDefault(rankedItem => rankedItem.ItemKey == entry.card.PublicationKey.ToString())?.Rank ?? int.MaxValue)
						.Select(entry => entry.viewModel)));

			// Reversing the frequent order puts unranked entries first: [A rank 1, B rank 3, C
			// unranked] becomes [C, B, A].
			IObservable<IEnumerable<IPublicationCardViewModel>> sortRarelyUsed =
				sortFrequentlyUsed.Select(frequentlyUsed => frequentlyUsed.Reverse());

			// A publication's size includes the media installed with it.
			IObservable<IEnumerable<IPublicationCardViewModel>> sortLargestSize =
				downloaded.SelectMany(entries => entries.ToObservable()
					.SelectMany(async entry => (entry.viewModel,
						size: entry.card.ExpandedSize + (await mediaCollection.GetMediaCardsAsync<IMediaCard>(entry.card.PublicationKey)).Sum(mediaCard => mediaCard.FileSize)))
					.ToList()
					.Select(sized => sized.OrderByDescending(entry => entry.size).Select(entry => entry.viewModel)));

			// Starts as the title order, so an install that finishes before any menu choice
			// reloads by title.
			IObservable<IEnumerable<IPublicationCardViewModel>> currentSort = sortTitle;
			IDisposable currentSortDisposable = null;

			// Only the latest sort is applied; an earlier one still running is dropped.
			void load(IObservable<IEnumerable<IPublicationCardViewModel>> sort)
			{
				Loading = true;
				currentSort = sort;
				// Disposing the previous subscription means a slower earlier sort can't overwrite
				// the newer result.
				currentSortDisposable?.Dispose();
				currentSortDisposable = sort
					.Take(1)
					.Subscribe(items =>
					{
						// A new collection is assigned each time rather than edited in place, so
						// the reference changes and RaiseAndSetIfChanged notifies the view.
						var group = new ListGroup<IPublicationCardViewModel>(items);
						Loading = false;
						// Empty is true only when the sort yields no cards.
						Empty = !group.Any();
						DownloadedItems = new ObservableCollection<ListGroup<IPublicationCardViewModel>> { group };
					});
			}

			// Only publication installs that are sideloaded or have reached Installed trigger a
			// reload; other status updates and item types are ignored.
			libraryInstallationService.InstallationStatusUpdates
				.Where(update => update.Request.ItemType == InstallationItem.Publication
					&& (update.IsInstalledFromSideload() || update.Status == InstallationStatus.Installed))
				.Subscribe(_ => load(currentSort))
				.DisposeWith(_disposables);

			// The command only builds the menu, and choosing an item runs load with the matching
			// sort.
			ShowSortMenuCommand =
				ReactiveCommand.Create(() => new SelectedOptionMenuViewModel(
					AppResources.action_sort_by,
					SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_title, () => load(sortTitle)),
					SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_frequently_used, () => load(sortFrequentlyUsed)),
					SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_rarely_used, () => load(sortRarelyUsed)),
					SelectableMenuItemViewModel.WithCallback(AppResources.label_sort_largest_size, () => load(sortLargestSize))
				));

			// The first load uses the title order, which matches the initial value of currentSort.
			load(sortTitle);
		}

		public string Title { get; }
		public string EmptyStateLabel { get; }

		public bool Empty
		{
			get => _empty;
			// RaiseAndSetIfChanged notifies only when the value actually changes.
			private set => this.RaiseAndSetIfChanged(ref _empty, value);
		}

		public bool Loading
		{
			get => _loading;
			private set => this.RaiseAndSetIfChanged(ref _loading, value);
		}

		public ObservableCollection<ListGroup<IPublicationCardViewModel>> DownloadedItems
		{
			get => _downloadedItems;
			private set => this.RaiseAndSetIfChanged(ref _downloadedItems, value);
		}

		public ReactiveCommand<Unit, SelectedOptionMenuViewModel> ShowSortMenuCommand { get; }

		/// <summary>
		/// Releases every subscription gathered in _disposables.
		/// </summary>
		public void Dispose()
		{
			_disposables.Dispose();
		}
	}
}
