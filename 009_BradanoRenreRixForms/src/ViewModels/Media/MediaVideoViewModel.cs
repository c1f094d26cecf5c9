/*
 * Shows the video items of one media category for a content language, as one titled group per
 * subcategory. The constructor keeps the category, resolves any missing services from the service
 * locator and reloads whenever the catalog reports an update. SetContentLanguageAsync changes the
 * language, fetches that language's categories, picks the one whose key matches the original
 * category and reloads. LoadChildrenAsync reads the current language and category to build the
 * groups, so both must be updated before CanLoad is set and TryLoadingAsync is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Settings.Abstractions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Xamarin.Forms;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    /// <summary>
    /// A view model for a media video
    /// </summary>
    public class MediaVideoViewModel :
        CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>,
        IMediaVideoViewModel,
        ILanguageSelectorPage
    {
        /// <summary>
        /// Fixed at construction and passed to each item query in LoadChildrenAsync;
        /// SetContentLanguageAsync builds the same value again instead of reading this field.
        /// </summary>
        private readonly PublicationType _publicationType;
        private readonly ILibraryItemService _libraryItemService;
        private readonly ICatalogService _catalogService;
        private readonly IDialogService _dialogService;
        private readonly ISettings _settings;
        private readonly IMepsUnit _mepsUnit;
        /// <summary>
        /// Replaced by SetContentLanguageAsync; LoadChildrenAsync and the language selector read
        /// the current value.
        /// </summary>
        private Language _contentLanguage;
        /// <summary>
        /// Taken once from the constructor's category and never reassigned, so the same key is
        /// looked up again after each language change.
        /// </summary>
        private string _mediaCategoryKey;
        /// <summary>
        /// Can become null after a language change when the new language has no category with the
        /// stored key.
        /// </summary>
        private IMediaCategory _mediaCategory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="contentLanguage">The content language</param>
        /// <param name="mediaCategory">The media category</param>
        /// <param name="settings">The application settings</param>
        /// <param name="mepsUnit">The meps unit</param>
        /// <param name="libraryItemService">
        /// Optional library item service service. A service is provided if null
        /// </param>
        /// <param name="catalogService">Optional catalog service. A service is provided if null</param>
        /// <param name="dialogService">Optional dialog service. A service is provided if null</param>
        public MediaVideoViewModel(Language contentLanguage,
                                   IMediaCategory mediaCategory,
                                   ISettings settings,
                                   IMepsUnit mepsUnit,
                                   ILibraryItemService libraryItemService = null,
                                   ICatalogService catalogService = null,
                                   IDialogService dialogService = null)
        {
            // Only mediaCategory is checked, because its Key and Name are read below.
            Validation.Requires.NotNull(mediaCategory, nameof(mediaCategory));

            _contentLanguage = contentLanguage;
            _mediaCategory = mediaCategory;
            _mediaCategoryKey = mediaCategory.Key;
            _settings = settings;
            _mepsUnit = mepsUnit;
            _publicationType = PublicationType.FromValue(11);
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
            // Only true notifications trigger a reload; the subscription ends when Disposables is
            // disposed.
            _catalogService.CatalogUpdated
                           .Where(updated => updated)
                           .Subscribe(async result =>
                                      {
                                          // CanLoad is set to true before each TryLoadingAsync
                                          // call in this class.
                                          CanLoad = true;
                                          await TryLoadingAsync()
                                              .ConfigureAwait(false);
                                      })
                           .DisposeWith(Disposables);

            // Set once, so it keeps the constructor category's name even after a language change
            // replaces _mediaCategory.
            Title = _mediaCategory.Name;
            EmptyStateLabel = AppResources.message_no_videos;
        }

        /// <summary>
        /// The page title
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// The empty state label
        /// </summary>
        public string EmptyStateLabel { get; }

        /// <summary>
        /// Shows content language selector
        /// </summary>
        /// <param name="anchor">The page controller used to display action sheet</param>
        /// <param name="anchorToolbarItemIndex">The anchor toolbar item index</param>
        /// <returns>An async task</returns>
        public Task ShowLanguageSelectorAsync(IPageController anchor, int anchorToolbarItemIndex)
            => this.ShowLanguageSelectorAsync(LanguageSelectorFilter.Media,
                                              anchor,
                                              anchorToolbarItemIndex,
                                              _contentLanguage,
                                              _dialogService,
                                              Disposables);

        /// <summary>
        /// Sets the content language
        /// </summary>
        /// <param name="contentLanguage">The content language</param>
        /// <returns>An async task</returns>
        public async Task SetContentLanguageAsync(Language contentLanguage)
        {
            _contentLanguage = contentLanguage;

            // The resource string must parse as an integer, otherwise int.Parse throws before any
            // categories are fetched.
            var meps = _mepsUnit.GetLanguage(int.Parse(AppResources.meps_language_id));
            var mediaCategories
                = await _libraryItemService.GetAvailableMediaCategoriesAsync(_contentLanguage.Id,
                                                                             meps.Id,
                                                                             PublicationType.FromValue(11))
                                           .ConfigureAwait(false);
            // FirstOrDefault gives null when no category in the new language has the stored key,
            // and the next load then returns no groups.
            _mediaCategory = mediaCategories.FirstOrDefault(c => c.Key == _mediaCategoryKey);

            CanLoad = true;
            await TryLoadingAsync()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Loads an enumerable collection of <see cref="ListGroup{ILibraryItemViewModel}"/>
        /// </summary>
        /// <returns>An enumerable collection of <see cref="ListGroup{ILibraryItemViewModel}"/></returns>
        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Covers the null left by SetContentLanguageAsync when the key was not found.
            if (_mediaCategory == null)
            {
                return Enumerable.Empty<ListGroup<ILibraryItemViewModel>>();
            }

            // Create sub pages
            var subPages = new List<ListGroup<ILibraryItemViewModel>>();
            // Subcategories are queried one after another in their listed order, and a group is
            // added for each one whatever its item count. For example, a category with three
            // subcategories always gives three groups.
            foreach (var mediaCategory in _mediaCategory.SubCategories)
            {
                var mediaItems = await _libraryItemService
                                       .GetLibraryMediaItemsAsync(_contentLanguage.Id,
                                                                  _publicationType,
                                                                  mediaCategory)
                                       .ConfigureAwait(false);
                // Every tile uses the wide size, whatever the device idiom.
                var viewModels = await mediaItems.CreateViewModelsAsync(TileImage.LibraryItemWide)
                                                 .ConfigureAwait(false);
                // The group title comes from the subcategory, not from the parent category.
                var subPage = new ListGroup<ILibraryItemViewModel>(viewModels) { Title = mediaCategory.Name };
                subPages.Add(subPage);
            }

            return subPages;
        }
    }
}
