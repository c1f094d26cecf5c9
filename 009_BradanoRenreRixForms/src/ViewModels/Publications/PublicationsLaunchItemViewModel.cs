using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Strings;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Xamarin.Forms;

using RenreRixLocalization = Bradano.RenreRix.App.Strings.AppResources;
using ValidationRequires = Validation.Requires;

namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
	/// <summary>
	/// A view model class that represents an item that navigate to a page with publication items.
	/// </summary>
	public class PublicationsLaunchItemViewModel : LaunchItemViewModelBase, IPublicationsLaunchItemViewModel
	{
		/// <summary>
		/// The value of an invalid publication date indicator.
		/// </summary>
		public const int InvalidDateIndicator = 0;

		/// <summary>
		/// This is computed once, when the type is first used, from the local clock; a process
		/// still running after New Year keeps the old value.
		/// </summary>
		internal static readonly DateTime NextYearJanuaryFirst = new DateTime(DateTime.Now.Year + 1, 1, 1);
		/// <summary>
		/// The setting holds the date after which convention navigation asks for confirmation
		/// again.
		/// </summary>
		internal const string ConventionPromptIfAfterDateSettingsKey = "convention_releases_prompt_after_date";

		/// <summary>
		/// Keys are raw publication type values; a type with no entry here gets a null icon path.
		/// </summary>
		private static readonly Dictionary<int, string> IconPubTypeConverter
			= new Dictionary<int, string>()
			{
				{ 13, "pub_type_awake.png" },
				{ 2, "pub_type_books.png" },
				{ 4, "pub_type_brochures.png" },
				{ 20, "pub_type_curriculum.png" },
				{ 7, "pub_type_kingdom_ministry.png" },
				{ 17, "pub_type_manuals.png" },
				{ 30, "pub_type_meeting_workbook.png" },
				{ 31, "pub_type_programs.png" },
				{ 8, "pub_type_talk_outlines.png" },
				{ 10, "pub_type_tracts.png" },
				{ 14, "pub_type_bradano.png" },
				{ 22, "pub_type_article_series.png" }
			};
		/// <summary>
		/// Only these shell pages have icons; ByType items with no publication type get null.
		/// </summary>
		private static readonly Dictionary<PublicationsPage, string> IconShellConverter
			= new Dictionary<PublicationsPage, string>()
			{
				{ PublicationsPage.WhatsNew, "pub_type_whats_new.png" },
				{ PublicationsPage.Downloaded, "pub_type_downloaded.png" },
				{ PublicationsPage.PendingUpdates, "pub_type_pending_update.png" },
				{ PublicationsPage.ConventionReleases, "pub_type_convention_releases.png" }
			};

		private readonly INavigation _navigation;
		private readonly ISettings _settings;
		private readonly Language _contentLanguage;

		/// <summary>
		/// Initializes a new instance of the <see cref="PublicationsLaunchItemViewModel" /> class.
		/// </summary>
		/// <param name="navigation">The navigation stack that manages page modal state.</param>
		/// <param name="pageType">Specifies the publications page type this item represents.</param>
		/// <param name="contentLanguage">The content language to use for the publications page.</param>
		/// <param name="publicationType">The publication type this item represents.</param>
		/// <param name="pubDateIndicator">The publication date indicator. If convention release then it is the year.</param>
		/// <param name="availableDateIndicators">List of available dates. If it is null then just not measured.</param>
		/// <param name="settings">The setting service.</param>
		public PublicationsLaunchItemViewModel(
			INavigation navigation,
			PublicationsPage pageType,
			Language contentLanguage,
			PublicationType publicationType = null,
			int pubDateIndicator = InvalidDateIndicator,
			IReadOnlyList<int> availableDateIndicators = null,
			ISettings settings = null)
			: base(null)
		{
			ValidationRequires.NotNull(navigation, nameof(navigation));
			ValidationRequires.NotNull(contentLanguage, nameof(contentLanguage));

			_navigation = navigation;
			PageType = pageType;
			PublicationType = publicationType;
			PublicationDateIndicator = pubDateIndicator;
			AvailablePublicationDateIndicators = availableDateIndicators;
			_settings = settings
				?? CommonServiceLocator.ServiceLocator.Current.GetInstance<ISettings>();
			_contentLanguage = contentLanguage;

			// Title and icon are fixed at construction, because the values they come from are
			// read-only.
			Title = GetTitle();
			IconPath = GetIconPath();
		}

		/// <summary>
		/// Gets the publications page type this item represents.
		/// </summary>
		public PublicationsPage PageType { get; }

		/// <summary>
		/// Gets the publication type this item represents.
		/// </summary>
		public PublicationType PublicationType { get; }

		/// <summary>
		/// Gets the publication date indicator..
		/// </summary>
		public int PublicationDateIndicator { get; }

		/// <summary>
		/// Gets list of available dates.
		/// </summary>
		public IReadOnlyList<int> AvailablePublicationDateIndicators { get; }

		private string GetTitle()
		{
			var pubType = PublicationType;
			var pubDateIndicator = PublicationDateIndicator;
			// Date-indicated items show only the number, e.g. a year item with indicator 2019 is
			// titled "2019"; the type name is used only when the indicator is 0.
			if (pubType != null)
			{
				string typeDisplay;
				// Falls back to the type's own Name when no localized display string is mapped.
				if (FormattedUIStrings.PublicationTypeMap.ContainsKey(pubType.Value))
					typeDisplay = FormattedUIStrings.PublicationTypeMap[pubType.Value];
				else
					typeDisplay = pubType.Name;
				if (pubDateIndicator == InvalidDateIndicator)
					return typeDisplay;
				return pubDateIndicator.ToString();
			}

			switch (PageType)
			{
				case PublicationsPage.WhatsNew:
					return RenreRixLocalization.navigation_whats_new;
				case PublicationsPage.Downloaded:
					return RenreRixLocalization.label_downloaded;
				case PublicationsPage.PendingUpdates:
					return RenreRixLocalization.label_pending_updates;
				case PublicationsPage.ConventionReleases:
					// Convention items with an indicator use the day label, so indicator 2
					// replaces "{number}" to give e.g. "Day 2".
					if (pubDateIndicator == InvalidDateIndicator)
						return RenreRixLocalization.label_convention_releases;
					else
						return RenreRixLocalization.label_convention_day.Replace("{number}", pubDateIndicator.ToString());
				default:
					// Reached for ByType with a null publication type, because ByType has no case
					// here.
					throw new ArgumentException("Unsupported shell type.");
			}
		}

		private string GetIconPath()
		{
			var pubType = PublicationType;
			if (pubType != null)
			{
				if (!IconPubTypeConverter.ContainsKey(pubType.Value))
					return null;
				else
					return IconPubTypeConverter[pubType.Value].ToPlatformPath();
			}

			// ByType items without a publication type fall through to here and get null.
			if (!IconShellConverter.ContainsKey(PageType))
				return null;
			else
				return IconShellConverter[PageType].ToPlatformPath();
		}

		/// <summary>
		/// Asks the user to confirm navigation to convention releases once the given date has passed.
		/// </summary>
		/// <param name="promptIfAfterDate">date after which the user is asked</param>
		/// <param name="timeToTest">time used to check</param>
		/// <returns>true - navigation may proceed </returns>
		internal async Task<bool> ConfirmConventionReleaseNavigation(DateTime promptIfAfterDate, DateTime timeToTest = default)
		{
			// A default parameter cannot be DateTime.Now, so default stands for "now"; the test
			// can pass a fixed time instead.
			if (timeToTest == default)
				timeToTest = DateTime.Now;

			// A missing setting reads as DateTime.MinValue, so the prompt shows until it has been
			// confirmed once.
			if (timeToTest > promptIfAfterDate)
			{
				var confirmed = (await Dialogs.ConfirmAsync(
					AppResources.label_convention_releases,
					AppResources.messages_convention_releases_prompt_watched,
					AppResources.action_yes,
					AppResources.action_no
				)).Accepted;

				// Accepting pushes the next prompt to January 1 of the following year; declining
				// stores nothing, so the prompt comes again next time.
				if (confirmed)
					this._settings.AddOrUpdateValue(
						PublicationsLaunchItemViewModel.ConventionPromptIfAfterDateSettingsKey,
						PublicationsLaunchItemViewModel.NextYearJanuaryFirst);

				return confirmed;
			}
			return true;
		}

		/// <summary>
		/// Asynchronously navigate to the new page represented by this item.
		/// </summary>
		/// <returns>A task.</returns>
		protected override async Task NavigateAsync()
		{
			var availableDateIndicators = AvailablePublicationDateIndicators;
			// An item with date indicators opens an intermediate page listing those dates instead
			// of the content page.
			if (availableDateIndicators != null && availableDateIndicators.Count > 0)
			{
				// The confirmation applies only to the top-level convention item, since only that
				// one carries date indicators.
				if (PageType == PublicationsPage.ConventionReleases)
				{
					var prompt_if_after_date
						= this._settings
							.GetValueOrDefaultSafely<DateTime>(
								ConventionPromptIfAfterDateSettingsKey
							);
					// Declining cancels navigation with no page pushed.
					if (!(await this.ConfirmConventionReleaseNavigation(prompt_if_after_date)))
						return;
				}

				var launchViewModel = new PublicationsLaunchViewModel(_navigation, this);
				await _navigation.PushAsync(new PublicationsLaunchPage(launchViewModel));
				return;
			}

			switch (PageType)
			{
				case PublicationsPage.ByType:
					var byTypeViewModel = new PublicationsByTypeViewModel(_contentLanguage, PublicationType, PublicationDateIndicator);
					await _navigation.PushAsync(new PublicationsByTypePage(byTypeViewModel));
					return;
				case PublicationsPage.ConventionReleases:
					var conventionReleasesViewModel = new PublicationsConventionReleasesViewModel(_contentLanguage, PublicationDateIndicator);
					await _navigation.PushAsync(new PublicationsConventionReleasesPage(conventionReleasesViewModel));
					return;
				case PublicationsPage.WhatsNew:
					var whatsNewViewModel = new PublicationsWhatsNewViewModel(_contentLanguage);
					await _navigation.PushAsync(new PublicationsWhatsNewPage(whatsNewViewModel));
					return;
				case PublicationsPage.Downloaded:
					// These pages take no language and resolve their services themselves.
					var downloadedViewModel = new PublicationsDownloadedViewModel();
					await _navigation.PushAsync(new PublicationsDownloadedPage(downloadedViewModel));
					return;
				case PublicationsPage.PendingUpdates:
					var pendingUpdatesViewModel = new PublicationsPendingUpdatesViewModel();
					await _navigation.PushAsync(new PublicationsPendingUpdatesPage(pendingUpdatesViewModel));
					return;
				default:
					// ByType with no indicators reaches the ByType case; only unknown enum values
					// throw.
					throw new ArgumentException("Unsupported page type.");
			}
		}
	}
}
