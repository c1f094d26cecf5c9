/*
 * Lists the newest library publications for one content language, as at most one group of item
 * view models. The list reloads after each catalog update that reports a change, and again when
 * SetContentLanguageAsync replaces the language. The language is kept in a field that
 * LoadChildrenAsync reads on every load. Catalog checks and the language selector are handed to
 * shared extension methods, which receive this view model's catalog, dialog and event services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Prism.Events;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public class PublicationsWhatsNewViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>,
        IPublicationsWhatsNewViewModel
    {
        private readonly ILibraryItemService _libraryItemService;

        private readonly ICatalogService _catalogService;
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Not readonly, because SetContentLanguageAsync replaces it. LoadChildrenAsync reads it on
        /// each load, and the language selector is given it as the current choice.
        /// </summary>
        private Language _contentLanguage;

        public PublicationsWhatsNewViewModel(
            Language contentLanguage,
            ILibraryItemService libraryItemService = null,
            ICatalogService catalogService = null,
            IDialogService dialogService = null,
            IEventAggregator eventAggregator = null)
        {
            _contentLanguage = contentLanguage;
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
            _eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();

            // Catalog updates that report false cause no reload. Each true value becomes a
            // deferred reload that starts only when subscribed. Concat subscribes to the next
            // reload only after the previous one completes, so two quick updates give two reloads
            // run one after the other, never at the same time.
            _catalogService.CatalogUpdated
                .Where(updated => updated)
                .Select(updated => Observable.FromAsync(() =>
                {
                    CanLoad = true;
                    return TryLoadingAsync();
                }))
                .Concat()
                .Subscribe()
                .DisposeWith(Disposables);

            Title = AppResources.navigation_whats_new;
            EmptyStateLabel = AppResources.messages_no_new_publications;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        public Task CheckCatalogUpdateAsync()
        {
            // Delegates to a shared extension method, passing this view model's catalog service
            // and event aggregator.
            return this.TryUpdateCatalogAsync(_catalogService, _eventAggregator);
        }

        public Task ShowLanguageSelectorAsync(
            IPageController anchor,
            int anchorToolbarItemIndex)
        {
            // Passes the publications filter, the current content language, and the Disposables
            // collection along with the anchor page and toolbar item index.
            return this.ShowLanguageSelectorAsync(
                LanguageSelectorFilter.Publications,
                anchor,
                anchorToolbarItemIndex,
                _contentLanguage,
                _dialogService,
                Disposables);
        }

        public Task SetContentLanguageAsync(Language contentLanguage)
        {
            // The language must be stored before the reload starts, because LoadChildrenAsync
            // takes the Id from this field.
            _contentLanguage = contentLanguage;
            CanLoad = true;
            return TryLoadingAsync();
        }

        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            var imageSize = Device.Idiom == TargetIdiom.Phone ? TileImage.LibraryItemCompact : TileImage.LibraryItem;

            var items = new List<ListGroup<ILibraryItemViewModel>>();

            // Only items for the current content language's Id are requested, so a language change
            // alters the result of the next load.
            var newestItems = await _libraryItemService.GetNewestLibraryItemsAsync<ILibraryPublicationItem>(
                _contentLanguage.Id);

            // As in the pending-updates list, an empty result gives an empty list. Otherwise all
            // items form one group with the chosen tile size.
            if (newestItems.Any())
            {
                var itemModels = await newestItems.CreateViewModelsAsync(imageSize);
                var group = new ListGroup<ILibraryItemViewModel>(itemModels);
                items.Add(group);
            }

            return items;
        }
    }
}
