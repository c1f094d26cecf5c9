/*
 * Builds the list of library publications that have pending updates, as at most one group of item
 * view models. It reloads that list whenever a publication installation ends, whether it installed
 * or failed. The constructor ties that subscription to the view model's Disposables, so it lasts
 * as long as they do. LoadChildrenAsync supplies the items for each load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Services.Library;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public class PublicationsPendingUpdatesViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>,
        IPublicationsPendingUpdatesViewModel
    {
        private readonly ILibraryItemService _libraryItemService;

        public PublicationsPendingUpdatesViewModel(
            ILibraryItemService libraryItemService = null,
            ILibraryInstallationService libraryInstallationService = null)
        {
            // Services that are not passed in are resolved from the global service locator, so
            // callers can supply their own implementations instead.
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            libraryInstallationService = libraryInstallationService ??
                                         ServiceLocator.Current.GetInstance<ILibraryInstallationService>();

            // Only publication requests that reach a final Installed or Failed status trigger a
            // reload. Other statuses and other item types are filtered out.
            libraryInstallationService
                .InstallationStatusUpdates
                .Where(update => update.Request.ItemType == InstallationItem.Publication &&
                                 (update.Status == InstallationStatus.Installed ||
                                  update.Status == InstallationStatus.Failed))
                .Select(_ =>
                {
                    CanLoad = true;
                    return TryLoadingAsync();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            Title = AppResources.label_pending_updates;
            EmptyStateLabel = AppResources.messages_no_pending_updates;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Phones get the compact tile image size, and every other idiom gets the full library
            // tile size.
            var imageSize = Device.Idiom == TargetIdiom.Phone ? TileImage.LibraryItemCompact : TileImage.LibraryItem;

            var items = new List<ListGroup<ILibraryItemViewModel>>();

            var pendingUpdateItems = await _libraryItemService.GetLibraryItemsPendingUpdateAsync<ILibraryPublicationItem>();

            // With no pending items the result is an empty list rather than an empty group.
            // Otherwise every item goes into a single group.
            if (pendingUpdateItems.Any())
            {
                var itemModels = await pendingUpdateItems.CreateViewModelsAsync(imageSize);
                var group = new ListGroup<ILibraryItemViewModel>(itemModels);
                items.Add(group);
            }

            return items;
        }
    }
}
