/*
 * Builds the media landing list as two groups: video categories available in the chosen content
 * language, followed by fixed entries for what's new, downloaded and, when media items await
 * updates, pending updates. The content language is read from a persisted setting and resolved
 * through the unit. SetContentLanguageAsync stores a new language and reloads. A catalog update
 * that reports true also sets CanLoad and reloads through the base class. Each load sets the page
 * title and subtitle before building the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using JetBrains.Annotations;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Validation;
using Bradano.RenreRix;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.MepsUnit;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;
using static CommonServiceLocator.ServiceLocator;

using PublicationType = Bradano.RenreRix.Meps.Unit.PublicationType;

namespace Bradano.RenreRix.Forms.ViewModels.Media {
    public class MediaLaunchViewModel :
        CollectionViewModelBase<IListGroup>,
        IMediaLaunchViewModel {
        /// <summary>
        /// Settings key holding the chosen content language id as an int; CurrentContentLanguage
        /// reads it and SetContentLanguageAsync writes it.
        /// </summary>
        private const string ContentLanguageKey = "current_media_tab_display_language";
        private readonly INavigation _navigation;
        private readonly ILibraryItemService _libraryItemService;
        private readonly ICatalogService _catalogService;
        private readonly ISettings _settings;
        private readonly IMepsUnit _mepsUnit;
        private readonly IDialogService _dialogService;
        private string _title;
        private string _subtitle;
        /// <summary>
        /// Language passed to every item view model, to the category query and to the subtitle; it
        /// starts from the stored setting and is replaced by SetContentLanguageAsync.
        /// </summary>
        private Language _contentLanguage;

        public MediaLaunchViewModel(INavigation navigation,
            [CanBeNull] ILibraryItemService libraryItemService = null,
            [CanBeNull] ICatalogService catalogService = null,
            [CanBeNull] ISettings settings = null,
            [CanBeNull] IMepsUnit mepsUnit = null,
            [CanBeNull] IDialogService dialogService = null) {
            Requires.NotNull(navigation, nameof(navigation));
            _navigation = navigation;
            // Each optional dependency falls back to the service locator only when the caller
            // passes null.
            _libraryItemService = libraryItemService ?? Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? Current.GetInstance<ICatalogService>();
            _settings = settings ?? Current.GetInstance<ISettings>();
            _mepsUnit = mepsUnit ?? Current.GetInstance<IMepsUnit>();
            _dialogService = dialogService ?? Current.GetInstance<IDialogService>();
            _contentLanguage = CurrentContentLanguage;
            // Only true values of CatalogUpdated trigger a reload, and the subscription is added
            // to Disposables so it ends when they are disposed.
            _catalogService
                .CatalogUpdated
                .Where(updated => updated)
                .Subscribe(async _ => {
                    CanLoad = true;
                    await TryLoadingAsync().ConfigureAwait(false);
                })
                .DisposeWith(Disposables);
        }

        public string Title {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string Subtitle {
            get => _subtitle;
            set => this.RaiseAndSetIfChanged(ref _subtitle, value);
        }

        /// <summary>
        /// Falls back to id 420 when nothing is stored, and resolves the language again on every
        /// read.
        /// </summary>
        private Language CurrentContentLanguage =>
            _mepsUnit.GetLanguage(_settings.GetValueOrDefault(ContentLanguageKey, 420));

        public Task ShowLanguageSelectorAsync(IPageController anchor, int anchorToolbarItemIndex) {
            return this.ShowLanguageSelectorAsync(
                LanguageSelectorFilter.Media,
                anchor,
                anchorToolbarItemIndex,
                _contentLanguage,
                _dialogService,
                Disposables);
        }

        /// <summary>
        /// The field is updated before the reload below, so the reload uses the new language, and
        /// the id is saved for later sessions.
        /// </summary>
        public async Task SetContentLanguageAsync([NotNull] Language contentLanguage) {
            _contentLanguage = contentLanguage;
            _settings.AddOrUpdateValue(ContentLanguageKey, (int) contentLanguage.Id);
            CanLoad = true;
            await TryLoadingAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the video category group first and the fixed media group second, so categories
        /// appear above the fixed entries.
        /// </summary>
        protected override async Task<IEnumerable<IListGroup>> LoadChildrenAsync() {
            SetPageTitle();
            var groups = new List<ListGroup<MediaLaunchItemViewModel>>();
            var mediaGroup = new List<MediaLaunchItemViewModel> {
                new MediaLaunchItemViewModel(
                    _navigation,
                    MediaPage.WhatsNew,
                    _contentLanguage),
                new MediaLaunchItemViewModel(
                    _navigation,
                    MediaPage.Downloaded,
                    _contentLanguage)
            };
            // The fixed group has two entries, or three when at least one library media item is
            // pending update.
            if ((await _libraryItemService.GetLibraryItemsPendingUpdateAsync<ILibraryMediaItem>().ConfigureAwait(false)).Any()) {
                mediaGroup.Add(new MediaLaunchItemViewModel(
                    _navigation,
                    MediaPage.PendingUpdates,
                    _contentLanguage));
            }
            // The unit language id comes from a string resource, and int.Parse throws if that
            // string is not numeric.
            var unitLanguageId = int.Parse(AppResources.meps_language_id);
            var unitLanguage = _mepsUnit.GetLanguage(unitLanguageId);
            // Creates one Video item per category returned for the content and unit language pair.
            var videos = (await _libraryItemService.GetAvailableMediaCategoriesAsync(
                _contentLanguage.Id,
                unitLanguage.Id,
                PublicationType.Video).ConfigureAwait(false))
                .Select(category => new MediaLaunchItemViewModel(
                    _navigation,
                    MediaPage.Video,
                    _contentLanguage,
                    category));
            groups.Add(new ListGroup<MediaLaunchItemViewModel>(videos));
            groups.Add(new ListGroup<MediaLaunchItemViewModel>(mediaGroup));
            return groups;
        }

        private void SetPageTitle() {
            // Throws InvalidOperationException before any title change when no content language is
            // set, which also stops the load.
            if (_contentLanguage == null) {
                throw new System.InvalidOperationException("The content language index must be set first.");
            }
            // Page title
            Title = AppResources.navigation_media;

            // Page subtitle
            Subtitle = _mepsUnit.GetLocalizedUiLanguageName(_contentLanguage);
        }
    }
}
