/*
 * Shows the publications released for one convention day in the current content language as a
 * single tile list. It reloads when the catalog reports an update or when SetContentLanguageAsync
 * swaps the language, each time setting CanLoad before TryLoadingAsync. The language selector
 * helper is given the current language and the dialog service.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public class PublicationsConventionReleasesViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>, IPublicationsConventionReleasesViewModel
    {
        private readonly int _conventionDay;
        private readonly ILibraryItemService _libraryItemService;
        private readonly ICatalogService _catalogService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Replaced by SetContentLanguageAsync and dereferenced during loading, so it must be set
        /// before a load runs.
        /// </summary>
        private Language? _contentLanguage;

        public PublicationsConventionReleasesViewModel(
            Language? contentLanguage,
            int conventionDay,
            ILibraryItemService? libraryItemService = null,
            ICatalogService? catalogService = null,
            IDialogService? dialogService = null)
        {
            _contentLanguage = contentLanguage;
            _conventionDay = conventionDay;
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();

            // Subscribe with an async lambda produces an async void handler, so the observable
            // does not await the reload. ConfigureAwait(false) means the load's continuation need
            // not return to the captured context.
            _catalogService.CatalogUpdated
                .Where(updated => updated)
                .Subscribe(
                    async result =>
                    {
                        CanLoad = true;
                        await TryLoadingAsync().ConfigureAwait(false);
                    })
                .DisposeWith(Disposables);

            Title = AppResources.label_convention_releases;
            EmptyStateLabel = AppResources.message_no_videos;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        public Task ShowLanguageSelectorAsync(IPageController anchor, int anchorToolbarItemIndex)
        {
            return LanguageSelectorPageExtensions.ShowLanguageSelectorAsync(
                this,
                LanguageSelectorFilter.Publications,
                anchor,
                anchorToolbarItemIndex,
                _contentLanguage,
                _dialogService,
                Disposables);
        }

        public Task SetContentLanguageAsync(Language? contentLanguage)
        {
            _contentLanguage = contentLanguage;

            CanLoad = true;

            return TryLoadingAsync();
        }

        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Compact tiles on phones, regular tiles on every other idiom.
            var size = Device.Idiom == TargetIdiom.Phone ? TileImage.LibraryItemCompact : TileImage.LibraryItem;

            // The result holds zero or one group. With no publications it stays empty; with 7
            // publications, for example, it holds one group of 7 tiles.
            var groups = new List<ListGroup<ILibraryItemViewModel>>();

            // Reading Id throws if no content language has been set, because the ! only suppresses
            // the nullable warning.
            var publications = await _libraryItemService. GetLibraryItemsForConventionAsync(
                _contentLanguage!.Id,
                _conventionDay);

            if (publications.Any())
            {
                var viewModels = await publications.CreateViewModelsAsync(size);
                var group = new ListGroup<ILibraryItemViewModel>(viewModels);
                groups.Add(group);
            }

            return groups;
        }
    }
}
