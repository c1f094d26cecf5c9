/*
 * Builds the home screen view model and its section view models, resolving every dependency from a
 * service locator at the moment a factory method is called rather than at construction. The home
 * view model receives a section generator from the locator, so the sections it shows are produced
 * through these methods. The teaching toolbox, what's new and meetings sections each get their own
 * HomeSectionContentLanguageViewModel, so each keeps its own stored language. Nothing is cached
 * here: each call constructs a new view model.
 */
using System;
using CommonServiceLocator;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Mediator;
using Plugin.Settings.Abstractions;
using Bradano.Meps.RenreRix.Catalog;

namespace Bradano.RenreRix.App.ViewModels.Home {

	/// <summary>
	/// Sign language version of IHomeNavigationViewModelGenerator
	/// </summary>
	public sealed class HomeNavigationViewModelGenerator : IHomeNavigationViewModelGenerator {

		/// <summary>
		/// Source of every dependency the factory methods pass on; lookups happen per call, so what
		/// each call gets depends on how the locator registers each service.
		/// </summary>
		private readonly IServiceLocator _serviceLocator;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="serviceLocator">Service locator</param>
		public HomeNavigationViewModelGenerator( IServiceLocator serviceLocator = null )
		{
			// ServiceLocator.Current is read once here, so a locator installed as current after
			// construction is not seen by this instance.
			_serviceLocator = serviceLocator ?? ServiceLocator.Current;
		}

		/// <inheritdoc/>
		public App.Home.IHomeViewModel CreateHomeViewModel()
		{
			// The section generator is resolved from the locator rather than passed as this, so
			// whichever implementation is registered for the interface builds the sections.
			return new HomeViewModel(
				sectionGenerator: _serviceLocator.GetInstance<IHomeNavigationViewModelGenerator>(),
				guards: _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
				mediator: _serviceLocator.GetInstance<IRenviniaMediator>(),
				catalogClient: _serviceLocator.GetInstance<ICatalogClient>(),
				mepsUnit: _serviceLocator.GetInstance<IMepsUnit>()
			);
		}

		/// <inheritdoc/>
		public App.Home.IHomeViewModel.ITeachingToolboxSectionViewModel CreateTeachingToolboxSection()
		{
			// The language view model is created fresh here, so each toolbox section reads and
			// writes the stored toolbox language independently of the other sections.
			return new TeachingToolboxSectionViewModel(
				mediator: _serviceLocator.GetInstance<IRenviniaMediator>(),
				catalogClient: _serviceLocator.GetInstance<ICatalogClient>(),
				contentLanguage: HomeSectionContentLanguageViewModel.CreateForTeachingToolbox(
					mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
					settings: _serviceLocator.GetInstance<ISettings>(),
					selectorGenerator: _serviceLocator.GetInstance<ILanguageSelectorGenerator>()
				),
				mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
				navigationGenerator: _serviceLocator.GetInstance<ILibraryNavigationViewModelGenerator>(),
				libraryItemGenerator: _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>()
			);
		}

		/// <inheritdoc/>
		public App.Home.IHomeViewModel.IWhatsNewSectionViewModel CreateWhatsNewSection( DateTime targetDate )
		{
			// targetDate is passed through unchanged as the section's latest date; no clamping or
			// time zone handling happens here.
			return new WhatsNewSectionViewModel(
				latestDate: targetDate,
				contentLanguage: HomeSectionContentLanguageViewModel.CreateForWhatsNew(
					mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
					settings: _serviceLocator.GetInstance<ISettings>(),
					selectorGenerator: _serviceLocator.GetInstance<ILanguageSelectorGenerator>()
				),
				catalogClient: _serviceLocator.GetInstance<ICatalogClient>(),
				mediator: _serviceLocator.GetInstance<IRenviniaMediator>(),
				mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
				libraryItemGenerator: _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>()
			);
		}

		/// <inheritdoc/>
		public App.Home.IHomeViewModel.IMeetingsSectionViewModel CreateMeetingsSection()
		{
			// The start date is the local time at the moment this method runs, so a section
			// created later starts from a later date.
			return new Meetings.MeetingsSectionViewModel(
				startDate: DateTime.Now,
				contentLanguage: HomeSectionContentLanguageViewModel.CreateForMeetings(
					mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
					settings: _serviceLocator.GetInstance<ISettings>(),
					selectorGenerator: _serviceLocator.GetInstance<ILanguageSelectorGenerator>()
				),
				catalogClient: _serviceLocator.GetInstance<ICatalogClient>(),
				mepsUnit: _serviceLocator.GetInstance<IMepsUnit>(),
				pubCollection: _serviceLocator.GetInstance<IPublicationCollection>(),
				libraryItemGenerator: _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>()
			);
		}

		/// <inheritdoc/>
		public App.Home.IHomeViewModel.IOnlineSectionViewModel CreateOnlineSection()
		{
			// The only section built with no dependencies and no content language.
			return new OnlineSectionViewModel();
		}
	}
}
