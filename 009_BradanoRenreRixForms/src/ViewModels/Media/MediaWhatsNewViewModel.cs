/*
 * Lists the newest media items in the current content language as at most one group of tile view
 * models. It reloads whenever the catalog reports an update or the content language changes. Both
 * paths set CanLoad before calling TryLoadingAsync, and the base class calls LoadChildrenAsync to
 * build the groups. Services not passed in are resolved from the global ServiceLocator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.MepsUnit.Entity;
using Prism.Events;
using CommonServiceLocator;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public class MediaWhatsNewViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>, IMediaWhatsNewViewModel
    {
        private readonly ILibraryItemService _libraryItemService;
        private readonly ICatalogService _catalogService;
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// This is changed by SetContentLanguageAsync. It is read by LoadChildrenAsync and passed
        /// to the language selector, so both always use the latest language.
        /// </summary>
        private Language _contentLanguage;

        /// <summary>
        /// Each null service argument is resolved from ServiceLocator.Current, so the locator must
        /// be set up before this constructor runs with defaults.
        /// </summary>
        public MediaWhatsNewViewModel(Language contentLanguage, ILibraryItemService? libraryItemService = null, ICatalogService? catalogService = null, IDialogService? dialogService = null, IEventAggregator? eventAggregator = null)
        {
            _contentLanguage = contentLanguage;
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
            _eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();

            // Only updates reported as true trigger a reload. Concat runs the reloads one at a
            // time, so a second update waits until the current load finishes. The subscription
            // ends when Disposables is disposed.
            _catalogService.CatalogUpdated
                .Where(updated => updated)
                .Select(updated =>
                {
                    return Observable.FromAsync(() =>
                    {
                        CanLoad = true;
                        return TryLoadingAsync();
                    });
                })
                .Concat()
                .Subscribe()
                .DisposeWith(Disposables);

            Title = AppResources.navigation_whats_new;
            EmptyStateLabel = AppResources.messages_no_new_publications;
        }

        public string Title { get; }
        public string EmptyStateLabel { get; }

        /// <summary>
        /// Runs the shared gated catalog update. When it succeeds, the CatalogUpdated subscription
        /// above triggers the reload.
        /// </summary>
        public Task CheckCatalogUpdateAsync()
        {
            return this.TryUpdateCatalogAsync(_catalogService, _eventAggregator);
        }

        public Task ShowLanguageSelectorAsync(Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex)
        {
            return this.ShowLanguageSelectorAsync(LanguageSelectorFilter.Media, anchor, anchorToolbarItemIndex, _contentLanguage, _dialogService, Disposables);
        }

        public async Task SetContentLanguageAsync(Language contentLanguage)
        {
            // The language is assigned before reloading, so LoadChildrenAsync queries with the new
            // language Id.
            _contentLanguage = contentLanguage;
            CanLoad = true;
            await TryLoadingAsync().ConfigureAwait(false);
        }

        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Phones get the compact tile image size, and every other idiom gets the full one.
            var size = Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone ? TileImage.LibraryItemCompact : TileImage.LibraryItem;
            var groups = new List<ListGroup<ILibraryItemViewModel>>();

            var items = await _libraryItemService.GetNewestLibraryItemsAsync<ILibraryMediaItem>(_contentLanguage.Id).ConfigureAwait(false);

            // When there are no items, the result is an empty list rather than a single empty
            // group.
            if (items.Any())
            {
                var viewModels = await items.CreateViewModelsAsync(size).ConfigureAwait(false);
                groups.Add(new ListGroup<ILibraryItemViewModel>(viewModels));
            }

            return groups;
        }
    }
}
