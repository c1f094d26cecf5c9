/*
 * Shows downloaded media items as grouped library tiles, and reloads them when a media install
 * finishes or the sort order changes. The constructor resolves any service that was not passed in
 * from the service locator. It then subscribes to installation updates for the lifetime of
 * Disposables. LoadChildrenAsync overrides the base loading step and picks a library service query
 * from CurrentSortType. The update handler and SetCurrentSortTypeAsync both set CanLoad before
 * calling TryLoadingAsync.
 */
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.Meps.Jwpub.Entity;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.Services.Popup;
using static System.Reactive.Disposables.Disposable;
using CommonServiceLocator;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public class MediaDownloadedViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>, IMediaDownloadedViewModel
    {
        private readonly ILibraryItemService _libraryItemService;
        
        private readonly IPopupService _popupService;

        public MediaDownloadedViewModel(ILibraryItemService libraryItemService = null, ILibraryInstallationService libraryInstallationService = null, IPopupService popupService = null)
        {
            this._libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            this._popupService = popupService ?? ServiceLocator.Current.GetInstance<IPopupService>();
            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            
            // Only media requests pass this filter, and only those that were sideloaded or have
            // the Downloaded status. The async lambda in Select produces a Task for each update,
            // and the subscription does not await that Task, so a reload runs alongside the update
            // stream.
            libraryInstallationService.InstallationStatusUpdates
                .Where(update =>
                    update.Request.ItemType == InstallationItem.Media &&
                    (update.IsInstalledFromSideload() || update.Status == InstallationStatus.Downloaded))
                .Select(async _ =>
                {
                    // when we detect a sideload or download finish allow this view model to load
                    CanLoad = true;
                    await TryLoadingAsync();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // Title and EmptyStateLabel are get-only, so they are set once here from the app
            // string resources.
            Title = Bradano.RenreRix.App.Strings.AppResources.label_downloaded;
            EmptyStateLabel = Bradano.RenreRix.App.Strings.AppResources.message_no_media;
            // Loads start sorted by title until SetCurrentSortTypeAsync changes this.
            // LoadChildrenAsync reads the value again on every load.
            CurrentSortType = DownloadedSortType.Title;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        public DownloadedSortType CurrentSortType { get; private set; }

        public Task ShowSortMenuAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex)
        {
            // Forwards to a ShowSortMenuAsync overload that also takes this view model's popup
            // service and its Disposables.
            return this.ShowSortMenuAsync(anchor, anchorToolbarItemIndex, _popupService, Disposables);
        }

        public Task SetCurrentSortTypeAsync(DownloadedSortType sortType)
        {
            // The sort type is stored before loading so that LoadChildrenAsync sees the new value.
            // CanLoad is set, as in the update handler, so that the view model is allowed to load.
            CurrentSortType = sortType;
            CanLoad = true;
            
            return TryLoadingAsync();
        }
        
        /// <summary>
        /// Defines work that needs to be done to find the items to show when media has finished loading.
        /// </summary>
        protected override Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // To reduce image groups we ask for the smaller image if we are loading the compact design
            var image = Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone
                ? TileImage.LibraryItemCompact
                : TileImage.LibraryItem;

            // Each case returns the service's task directly, without awaiting it. Every query gets
            // the tile image size chosen above.
            switch (CurrentSortType)
            {
                case DownloadedSortType.Title:
                    return _libraryItemService.GetViewModelsByTypeAsync<ILibraryMediaItem>(image);

                case DownloadedSortType.FrequentlyUsed:
                    return _libraryItemService.GetViewModelsByMostPopularAsync<ILibraryMediaItem>(image);

                case DownloadedSortType.RarelyUsed:
                    return _libraryItemService
                        .GetViewModelsByLeastPopularAsync<ILibraryMediaItem>(image);

                case DownloadedSortType.LargestSize:
                    // Unlike the other queries, the file-size query takes a second argument, which
                    // is passed as null here.
                    return _libraryItemService
                        .GetViewModelsByFileSize<ILibraryMediaItem>(image, null);

                default:
                    // A DownloadedSortType value with no case here, such as an out-of-range cast,
                    // throws instead of returning an empty list.
                    throw new NotImplementedException("Invalid sort type.");
            }
        }
    }
}
