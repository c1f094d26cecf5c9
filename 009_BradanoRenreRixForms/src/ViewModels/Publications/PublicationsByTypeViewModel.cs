/*
 * Shows the library's publications of one type and year in the current content language, grouped
 * by attribute into tile lists. The list reloads when the catalog reports an update, when a
 * publication install completes or is sideloaded, or when the content language changes. Each of
 * these triggers sets CanLoad before calling TryLoadingAsync. Construction also sets the title
 * from the publication type and publishes a coaching tip for the first navigation by type.
 */
using CommonServiceLocator;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Validation;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Strings;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public class PublicationsByTypeViewModel : CollectionViewModelBase<ListGroup<ILibraryItemViewModel>>, IPublicationsByTypeViewModel
    {
        private readonly ICatalogService _catalogService;
        private readonly IDialogService _dialogService;
        private readonly ILibraryItemService _libraryItemService;
        private readonly Meps.Unit.PublicationType _publicationType;
        private readonly int _publicationYear;
        /// <summary>
        /// Not readonly because SetContentLanguageAsync replaces it, and loading dereferences it,
        /// so it must be non-null by the time a load runs.
        /// </summary>
        private Language? _contentLanguage;

        public PublicationsByTypeViewModel(
            Language? contentLanguage,
            Meps.Unit.PublicationType publicationType,
            int publicationYear,
            ILibraryInstallationService? libraryInstallationService = null,
            ILibraryItemService? libraryItemService = null,
            ICatalogService? catalogService = null,
            IDialogService? dialogService = null,
            IEventAggregator? eventAggregator = null)
        {
            Requires.NotNull(publicationType, nameof(publicationType));

            _contentLanguage = contentLanguage;
            _publicationType = publicationType;
            _publicationYear = publicationYear;
            _libraryItemService = libraryItemService ?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
            // The installation service is needed only for the subscription below, so it stays in
            // the parameter and is not kept in a field.
            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            eventAggregator ??= ServiceLocator.Current.GetInstance<IEventAggregator>();

            // Only true notifications cause a reload. The async lambda in Select yields one task
            // per update, and the bare Subscribe starts each task without awaiting it, so reloads
            // run fire-and-forget. DisposeWith ties the subscription to the view model's
            // Disposables.
            _catalogService.CatalogUpdated
                .Where(updated => updated)
                .Select(async _ =>
                {
                    CanLoad = true;
                    await TryLoadingAsync();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // Only publication installations that completed or came from a sideload trigger a reload,
            // so other item types and in-progress updates leave the list as it is.
            libraryInstallationService.InstallationStatusUpdates
                .Where(update =>
                    update.Request.ItemType == InstallationItem.Publication &&
                    (update.IsInstalledFromSideload() || update.Status == InstallationStatus.Completed))
                .Select(async _ =>
                {
                    CanLoad = true;
                    await TryLoadingAsync();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // The title is looked up in a shared map of formatted strings, keyed by the
            // publication type's Value.
            Title = FormattedUIStrings.PublicationTypeMap[_publicationType.Value];
            EmptyStateLabel = AppResources.message_no_videos;

            // Published on every construction, carrying the navigation label, the download message
            // and a Lottie animation file resolved to a platform path.
            eventAggregator.GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
                .Publish(
                    new CoachingTip<CoachingTipPresentationPayloadLottie>(
                        CoachingTipTrigger.AutoFirstByTypeNavigation,
                        new CoachingTipPresentationPayloadLottie(
                            AppResources.navigation_publications,
                            AppResources.message_coaching_publications_download,
                            "coach_pub.json".ToPlatformPath()
                        ),
                        false
                        )
                    );
        }

        public string Title { get; }
        public string EmptyStateLabel { get; }

        public Task SetContentLanguageAsync(Language? contentLanguage)
        {
            _contentLanguage = contentLanguage;

            // Reloads with the new language, using the same CanLoad-then-TryLoadingAsync pair as
            // both update subscriptions.
            CanLoad = true;

            return TryLoadingAsync();
        }

        public Task ShowLanguageSelectorAsync(IPageController anchor, int anchorToolbarItemIndex)
        {
            // Passes the current content language, the dialog service and Disposables to the
            // shared selector helper, along with the anchor page and the toolbar item index it was
            // given.
            return LanguageSelectorPageExtensions.ShowLanguageSelectorAsync(
                this,
                LanguageSelectorFilter.Publications,
                anchor,
                anchorToolbarItemIndex,
                _contentLanguage,
                _dialogService,
                Disposables);
        }

        protected override async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> LoadChildrenAsync()
        {
            // Phones get compact tiles, and every other idiom gets the regular library tile size.
            var size = Device.Idiom == TargetIdiom.Phone ? TileImage.LibraryItemCompact : TileImage.LibraryItem;

            // The null-forgiving ! only silences the compiler, so if no content language has been
            // set, reading Id throws here.
            var publications = await _libraryItemService.GetLibraryPublicationItemsAsync(
                    _contentLanguage!.Id,
                    _publicationType,
                    _publicationYear);

            // The extension method builds the ListGroup sections from the items' attributes.
            return await publications.CreateViewModelsByAttributeAsync(size);
        }
    }
}
