using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
	/// <summary>
	/// A view model class that represents the state of a page showing downloaded publications.
	/// </summary>
	public class PublicationsDownloadedViewModel
		: CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>, IPublicationsDownloadedViewModel
	{
		private readonly ILibraryItemService _libraryItemService;
		private readonly IPopupService _popupService;
		private readonly IMediaCollection _mediaCollection;

		/// <summary>
		/// Initializes a new instance of the <see cref="PublicationsDownloadedViewModel" /> class.
		/// </summary>
		/// <param name="libraryItemService">The library item service used to provide child view models.</param>
		/// <param name="libraryInstallationService">The library installation service.</param>
		/// <param name="popupService">The popup service.</param>
		/// <param name="mediaCollection">The media collection used for sorting by file size.</param>
		public PublicationsDownloadedViewModel(
			ILibraryItemService libraryItemService = null,
			ILibraryInstallationService libraryInstallationService = null,
			IPopupService popupService = null, IMediaCollection mediaCollection = null)
		{
			// Any service not passed in is resolved from the global service locator, so a test can
			// inject fakes while the page constructs this with no arguments.
			_libraryItemService = libraryItemService
				?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ILibraryItemService>();
			_popupService = popupService
				?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IPopupService>();
			_mediaCollection = mediaCollection
				?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMediaCollection>();
			// The installation service is held only for the subscription below and is not kept as
			// a field.
			libraryInstallationService = libraryInstallationService
				?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ILibraryInstallationService>();

			// Reloads only for publication installs that either completed or came from a sideload;
			// other item types and in-progress updates are ignored.
			libraryInstallationService.InstallationStatusUpdates
				.Where(
					update =>
						update.Request.ItemType == InstallationItem.Publication
						&& (update.IsInstalledFromSideload()
						|| update.Status == InstallationStatus.Completed)
					)
				.Select(async _ =>
				{
					// CanLoad is set first because TryLoadingAsync checks it before it reloads,
					// and a page that was already loaded would otherwise keep showing the old
					// list.
					CanLoad = true;
					await TryLoadingAsync();
				})
				.Subscribe()
				.DisposeWith(Disposables);

			Title = Bradano.RenreRix.App.Strings.AppResources.label_downloaded;
			EmptyStateLabel = Bradano.RenreRix.App.Strings.AppResources.messages_empty_downloads;
			// Title order is the default each time this view model is created; the choice is held
			// in memory only.
			CurrentSortType = DownloadedSortType.Title;
		}

		/// <summary>
		/// Gets the title of the page.
		/// </summary>
		public string Title { get; }

		/// <summary>
		/// Gets the empty state label of the page.
		/// </summary>
		public string EmptyStateLabel { get; }

		/// <summary>
		/// Gets the current sort type.
		/// </summary>
		public DownloadedSortType CurrentSortType { get; private set; }

		/// <summary>
		/// Shows the sort menu in relation to a given anchor and toolbar item index.
		/// </summary>
		/// <param name="anchor">The page controller to use to identify the anchor area.</param>
		/// <param name="anchorToolbarItemIndex">The index of the toolbar item to use to determine the anchor with which the menu is associated.</param>
		/// <returns>A task.</returns>
		public Task ShowSortMenuAsync(
			IPageController anchor, int anchorToolbarItemIndex)
		{
			// The popup's result comes back through SetCurrentSortTypeAsync, and any subscriptions
			// it makes are tied to this view model's Disposables.
			return DownloadedItemsPageExtensions.ShowSortMenuAsync(this, anchor, anchorToolbarItemIndex, _popupService, Disposables);
		}

		/// <summary>
		/// Sets the current sort type.
		/// </summary>
		/// <param name="sortType">The sort type to set as the current sort type.</param>
		/// <returns>A task.</returns>
		public Task SetCurrentSortTypeAsync(DownloadedSortType sortType)
		{
			CurrentSortType = sortType;
			// The load has to be enabled again so that a new sort order actually reloads the list
			// rather than being skipped.
			CanLoad = true;
			return TryLoadingAsync();
		}

		/// <summary>
		/// Asynchronously loads other view models for this view model's supported page
		/// if it is ready to be refreshed (which itself is determined by <see cref="CollectionViewModelBase{T}.CanLoad" />,
		/// <see cref="CollectionViewModelBase{T}.IsEmpty" />, and <see cref="CollectionViewModelBase{T}.LoadOnlyOnce" />.
		/// </summary>
		/// <returns>A task.</returns>
		/// <exception cref="NotImplementedException">
		/// <see cref="CurrentSortType"/> is not a supported value.
		/// </exception>
		protected override Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
		{
			// Phones get the compact tile image; tablets and desktops get the full library item
			// tile.
			var tileImage = Device.Idiom == TargetIdiom.Phone
				? TileImage.LibraryItemCompact
				: TileImage.LibraryItem;

			// Each sort order asks the service for pre-grouped publication view models; only the
			// size sort also needs the media collection to read file sizes.
			switch (CurrentSortType)
			{
				case DownloadedSortType.Title:
					return _libraryItemService.GetViewModelsByTypeAsync<ILibraryPublicationItem>(tileImage);
				case DownloadedSortType.FrequentlyUsed:
					return _libraryItemService.GetViewModelsByMostPopularAsync<ILibraryPublicationItem>(tileImage);
				case DownloadedSortType.RarelyUsed:
					return _libraryItemService.GetViewModelsByLeastPopularAsync<ILibraryPublicationItem>(tileImage);
				case DownloadedSortType.LargestSize:
					return _libraryItemService.GetViewModelsByFileSize<ILibraryPublicationItem>(tileImage, _mediaCollection);
				default:
					// Any new DownloadedSortType value must add a case here, or loading throws.
					throw new NotImplementedException("Invalid sort type.");
			}
		}
	}
}
