using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.MepsUnit;
using Bradano.RenreRix.App.Strings;
using Xamarin.Forms;

using ValidationRequires = Validation.Requires;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
	/// <summary>
	/// A view model class that represents the state of a publications launch page.
	/// </summary>
	public class PublicationsLaunchViewModel
		: CollectionViewModelBase<IListGroup>, IPublicationsLaunchViewModel
	{
		/// <summary>
		/// The content language is kept in settings under this key, so every instance of this page
		/// shares it and it carries over between runs.
		/// </summary>
		private const string ContentLanguageKey = "current_publications_tab_display_language";
		private readonly INavigation _navigation;
		private readonly ILibraryItemService _libraryItemService;
		private readonly IDialogService _dialogService;
		private readonly ISettings _settings;
		private readonly IMepsUnit _mepsUnit;
		private readonly PublicationType _publicationType;
		private readonly IReadOnlyList<int> _availableDateIndicators;
		private readonly bool _isConventionReleases;
		private string _title;
		private string _subtitle;
		private Language _contentLanguage;

		/// <summary>
		/// Initializes a new instance of the <see cref="PublicationsLaunchViewModel" /> class.
		/// </summary>
		/// <param name="navigation">The navigation stack that manages page modal state.</param>
		/// <param name="libraryItemService">The library item service.</param>
		/// <param name="catalogService">The catalog service.</param>
		/// <param name="libraryInstallationService">The library installation service.</param>
		/// <param name="settings">The setting service.</param>
		/// <param name="mepsUnit">The meps unit.</param>
		/// <param name="dialogService">The dialog service.</param>
		public PublicationsLaunchViewModel(
			INavigation navigation, ILibraryItemService libraryItemService = null, ICatalogService catalogService = null, ILibraryInstallationService libraryInstallationService = null, ISettings settings = null, IMepsUnit mepsUnit = null, IDialogService dialogService = null
		)
		{
			ValidationRequires.NotNull(navigation, nameof(navigation));

			this._navigation = navigation;

			this._libraryItemService = libraryItemService
				?? ServiceLocator.Current.GetInstance<ILibraryItemService>();
			catalogService = catalogService
				?? ServiceLocator.Current.GetInstance<ICatalogService>();
			libraryInstallationService = libraryInstallationService
				?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
			this._dialogService = dialogService
				?? ServiceLocator.Current.GetInstance<IDialogService>();
			this._settings = settings
				?? ServiceLocator.Current.GetInstance<ISettings>();
			this._mepsUnit = mepsUnit
				?? ServiceLocator.Current.GetInstance<IMepsUnit>();

			// Read once at construction; after this, only SetContentLanguageAsync changes it.
			this._contentLanguage = this.CurrentContentLanguage;

			// Only a catalog update that reports true triggers a reload.
			catalogService.CatalogUpdated
				.Where(updated => updated)
				.Select(async _ =>
				{
					CanLoad = true;
					await TryLoadingAsync();
				})
				.Subscribe()
				.DisposeWith(Disposables);

			// A sideload is recognised by having no remote URI; AlreadyInstalled counts too, so
			// installing the same file again still reloads.
			bool isSideloadInstallation(InstallationStatusUpdate update)
				=> (update.Status == InstallationStatus.Completed || update.Status == InstallationStatus.AlreadyInstalled)
				&& update.Request.RemoteUri == null
				&& update.Request.ItemType == InstallationItem.Publication;

			libraryInstallationService.InstallationStatusUpdates
				.Where(isSideloadInstallation)
				.Select(async _ =>
				{
					CanLoad = true;
					await TryLoadingAsync();
				})
				.Subscribe()
				.DisposeWith(Disposables);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PublicationsLaunchViewModel" /> class for content grouped by year
		/// </summary>
		/// <param name="navigation">The navigation stack that manages page modal state.</param>
		/// <param name="libraryLaunchItem">The shell item associated with this view model.</param>
		/// <param name="libraryItemService">The library item service.</param>
		/// <param name="catalogService">The catalog service.</param>
		/// <param name="libraryInstallationService">The library installation service.</param>
		/// <param name="settings">The setting service.</param>
		/// <param name="mepsUnit">The meps unit.</param>
		/// <param name="dialogService">The dialog service.</param>
		public PublicationsLaunchViewModel(
			INavigation navigation,
			IPublicationsLaunchItemViewModel libraryLaunchItem,
			ILibraryItemService libraryItemService = null,
			ICatalogService catalogService = null,
			ILibraryInstallationService libraryInstallationService = null,
			ISettings settings = null,
			IMepsUnit mepsUnit = null,
			IDialogService dialogService = null
			) : this(navigation, libraryItemService, catalogService, libraryInstallationService, settings, mepsUnit, dialogService)
		{
			// This overload turns the page into a date list for one type or for convention
			// releases, in place of the library overview.
			ValidationRequires.NotNull(libraryLaunchItem, nameof(libraryLaunchItem));
			_publicationType = libraryLaunchItem.PublicationType;
			// The page mode is fixed here and decides which path LoadChildrenAsync takes.
			_isConventionReleases = libraryLaunchItem.PageType == PublicationsPage.ConventionReleases;
			_availableDateIndicators = libraryLaunchItem.AvailablePublicationDateIndicators;
			Title = libraryLaunchItem.Title;
		}

		/// <summary>
		/// Gets the title of the publications page.
		/// </summary>
		public string Title { get => _title; set => this.RaiseAndSetIfChanged(ref _title, value); }

		/// <summary>
		/// Gets the subtitle of the publications page.
		/// </summary>
		public string Subtitle { get => _subtitle; set => this.RaiseAndSetIfChanged(ref _subtitle, value); }

		/// <summary>
		/// Falls back to language id 420 when no language has been saved.
		/// </summary>
		private Language CurrentContentLanguage =>
			_mepsUnit.GetLanguage(_settings.GetValueOrDefault(ContentLanguageKey, 420));

		/// <summary>
		/// Shows the language selector that lets users switch content languages.
		/// </summary>
		/// <param name="anchor">The anchor.</param>
		/// <param name="anchorToolbarItemIndex">The index of the toolbar item that should act as the anchor.</param>
		/// <returns>A task.</returns>
		public Task ShowLanguageSelectorAsync(
			IPageController anchor, int anchorToolbarItemIndex)
		{
			return this.ShowLanguageSelectorAsync(
				LanguageSelectorFilter.Publications, anchor, anchorToolbarItemIndex, _contentLanguage, _dialogService,
				this.Disposables);
		}

		/// <summary>
		/// Sets the content language that all view models should bind as appropriate.
		/// </summary>
		/// <param name="contentLanguage">The content language.</param>
		/// <returns>A task.</returns>
		public async Task SetContentLanguageAsync(Language contentLanguage)
		{
			_contentLanguage = contentLanguage;
			// Stores only the Id, which CurrentContentLanguage turns back into a Language.
			_settings.AddOrUpdateValue(ContentLanguageKey, contentLanguage.Id);
			// Re-enabled so the language change actually reloads even after an earlier load.
			CanLoad = true;
			await TryLoadingAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Load page launch items
		/// </summary>
		/// <returns>The grouped launch items.</returns>
		protected override async Task<IEnumerable<IListGroup>> LoadChildrenAsync()
		{
			//Path for a publication type or convention releases grouped by date indicator
			if (_publicationType != null || _isConventionReleases)
			{
				// Date-list pages keep the title taken from the launch item and set no subtitle.
				return GetPubDateIndicatorLaunchItems();
			}
			//Path for "Publication" library fill ListGroups and Title Subtitle
			else
			{
				// The title must be set before loading because the subtitle depends on the current
				// content language.
				SetPageTitle();
				return await GetLibraryLaunchItemsAsync().ConfigureAwait(false);
			}
		}

		private void SetPageTitle()
		{
			if (_contentLanguage == null)
				throw new InvalidOperationException("The content language index must be set first.");

			Title = AppResources.navigation_publications;
			Subtitle = _mepsUnit.GetLocalizedUiLanguageName(_contentLanguage);
		}

		private List<ListGroup<IPublicationsLaunchItemViewModel>> GetPubDateIndicatorLaunchItems()
		{
			var groupedLaunchItems = new List<ListGroup<IPublicationsLaunchItemViewModel>>();

			IEnumerable<IPublicationsLaunchItemViewModel> launchItems;
			// Type items open content by type for each date; convention items open convention
			// releases for each year/day.
			if (!_isConventionReleases)
			{
				launchItems
					= _availableDateIndicators
						.Select(
							pubDateIndicator
								=> new PublicationsLaunchItemViewModel(_navigation, PublicationsPage.ByType, _contentLanguage, _publicationType, pubDateIndicator)
					);
			}
			else
			{
				launchItems
					= _availableDateIndicators
						.Select(
							pubYear
								=> new PublicationsLaunchItemViewModel(_navigation, PublicationsPage.ConventionReleases, _contentLanguage, _publicationType, pubYear)
				);
			}

			// All the dates go into a single group, kept in the order the list gave.
			groupedLaunchItems.Add(new ListGroup<IPublicationsLaunchItemViewModel>(launchItems));

			return groupedLaunchItems;
		}

		private async Task<IReadOnlyList<ListGroup<IPublicationsLaunchItemViewModel>>> GetLibraryLaunchItemsAsync()
		{
			var groupedLaunchItems = new List<ListGroup<IPublicationsLaunchItemViewModel>>();
			var conventionLaunchItems = new List<IPublicationsLaunchItemViewModel>();
			var generalLaunchItems = new List<IPublicationsLaunchItemViewModel>();

			// Convention Releases
			var conventionReleasesIndictors = await _libraryItemService
				.GetConventionDaysThatHaveReleasesAsync(_contentLanguage.Id).ConfigureAwait(false);
			// The convention entry is shown only when at least one day has releases.
			if (conventionReleasesIndictors != null && conventionReleasesIndictors.Count > 0)
			{
				conventionLaunchItems.Add(
					new PublicationsLaunchItemViewModel(
						_navigation,
						PublicationsPage.ConventionReleases,
						_contentLanguage,
						availableDateIndicators: conventionReleasesIndictors
					)
				);
			}

			// By type
			var availablePubTypes
				= new List<PublicationType>(
					await _libraryItemService.GetAvailablePublicationTypesAsync(_contentLanguage.Id).ConfigureAwait(false));
			// Types 15 and 11 are never offered as type tiles. Remove drops only the first match
			// and does nothing when the type is absent.
			availablePubTypes.Remove(PublicationType.FromValue(15));
			availablePubTypes.Remove(PublicationType.FromValue(11));
			// The years for each type are fetched at the same time; ToList starts every query
			// before WhenAll waits for them.
			var byTypeLaunchItems = availablePubTypes
				.Select(async pubType =>
				{
					var availableIndicators = await _libraryItemService
						.GetAvailableYearsAsync(_contentLanguage.Id, pubType).ConfigureAwait(false);
					return new PublicationsLaunchItemViewModel(_navigation, PublicationsPage.ByType, _contentLanguage, pubType, availableDateIndicators: availableIndicators);
				})
				.ToList();
			// Every task has finished here, so Result below does not block.
			await Task.WhenAll(byTypeLaunchItems).ConfigureAwait(false);

			var launchItems
				= byTypeLaunchItems.Select(q => q.Result).Union(conventionLaunchItems);

			// What's New
			generalLaunchItems.Add(
				new PublicationsLaunchItemViewModel(
					_navigation,
					PublicationsPage.WhatsNew,
					_contentLanguage
				)
			);

			// Downloaded
			generalLaunchItems.Add(
				new PublicationsLaunchItemViewModel(
					_navigation,
					PublicationsPage.Downloaded,
					_contentLanguage
				)
			);

			// Pending update
			if ((await _libraryItemService
				.GetLibraryItemsPendingUpdateAsync<ILibraryPublicationItem>().ConfigureAwait(false))
				.Any()
			)
			{
				generalLaunchItems.Add(
					new PublicationsLaunchItemViewModel(
						_navigation,
						PublicationsPage.PendingUpdates,
						_contentLanguage
					)
				);
			}

			// The first group holds the type and convention tiles, the second the What's New,
			// Downloaded and pending-update tiles.
			groupedLaunchItems.Add(new ListGroup<IPublicationsLaunchItemViewModel>(launchItems));
			groupedLaunchItems.Add(new ListGroup<IPublicationsLaunchItemViewModel>(generalLaunchItems));

			return groupedLaunchItems;
		}
	}
}
