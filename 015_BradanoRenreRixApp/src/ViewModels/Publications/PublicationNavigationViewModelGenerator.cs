/*
 * Builds the view models for browsing publications: catalog lists by type, convention releases,
 * downloaded and pending-update lists, launch tiles, and table-of-contents pages and sections. It
 * resolves each dependency from a service locator at the moment of creation and keeps no other
 * state. The periodical-years launch, convention-releases launch and table-of-contents view models
 * get this generator back as an argument, so they can build further view models through the same
 * locator. Every content-language view model comes from the one private helper at the end.
 */
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Reactive.Linq;
	using System.Threading.Tasks;
	using CommonServiceLocator;
	using Plugin.Settings.Abstractions;
	using Prism.Events;
	using Bradano.RenreRix.App.Publications;
	using Bradano.RenreRix.App.Publications.Toc;
	using Bradano.RenreRix.App.Services.Gatekeeper;
	using Bradano.RenreRix.App.Services.Library;
	using Bradano.RenreRix.App.ViewModels.Publications.Releases;
	using Bradano.RenreRix.App.ViewModels.Publications.Toc;
	using Bradano.RenreRix.IO;
	using Bradano.RenreRix.Meps.JWMedia;
	using Bradano.RenreRix.Meps.JWPub;
	using Bradano.RenreRix.Meps.Metrics;
	using Bradano.RenreRix.Meps.Unit;
	using Bradano.RenreRix.Services.Catalog;
	using Bradano.RenreRix.Services.Library;
	using Bradano.RenreRix.Services.Mediator;
	using Bradano.RenreRix.Services.Meps.Images;
	using Bradano.RenreRix.Services.Meps.JWMedia;
	using Bradano.Meps.RenreRix.Catalog;
	using Bradano.Meps.Jwpub.Entity;

	using Bradano.Meps.MepsUnit;
	using Bradano.Meps.MepsUnit.Entity;
	using Bradano.Meps.XPlat.IO;
	using Bradano.Meps.XPlat.Plugins;
	using Xamarin.Essentials.Interfaces;

	/// <summary>
	/// Each Create method returns a new instance on every call; nothing is cached between calls.
	/// </summary>
	public sealed class PublicationNavigationViewModelGenerator : IPublicationNavigationViewModelGenerator
	{
		private readonly IServiceLocator _serviceLocator;

        public PublicationNavigationViewModelGenerator(IServiceLocator serviceLocator = null)
        {
            // When no locator is passed, ServiceLocator.Current is read once here, so a locator
            // made current after construction is not used by this instance.
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        public IDownloadPublicationPromptViewModel CreateDownloadPrompt(ICatalogPublication catalogPublication)
        {
            // The prompt needs only the catalog entry, the installation tracker and the
            // conditional executor provider; no language view model is built for it.
            return new DownloadPublicationPromptViewModel(
                catalogPublication,
                _serviceLocator.GetInstance<IInstallationTracker>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>());
        }

        public IPublicationsByTypeViewModel CreateByType(
            IPublicationTypeSet publicationType,
            int contentLanguage,
            int? publicationYear = null)
        {
            // A missing year is passed as 0, so CreateByType(set, 3) gives the same arguments as
            // CreateByType(set, 3, 0); the type is identified by the set's Id.
            return new PublicationsByTypeViewModel(
                publicationType.Id,
                publicationYear ?? 0,
                CreateContentLanguageViewModel(contentLanguage),
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<IPublicationCollection>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>(),
                _serviceLocator.GetInstance<IEventAggregator>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public IPublicationsByTypeViewModel CreateUncatalogedByType(PublicationType publicationType, int contentLanguage)
        {
            // With no catalog type set, the id is the publication type's numeric Value cast to
            // uint and the year is fixed at 0. The arguments therefore match a CreateByType call
            // with no year for a set whose Id equals that value.
            return new PublicationsByTypeViewModel(
                (uint)publicationType.Value,
                0,
                CreateContentLanguageViewModel(contentLanguage),
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<IPublicationCollection>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>(),
                _serviceLocator.GetInstance<IEventAggregator>(),

                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public IConventionDayReleasesViewModel CreateReleases(int conventionDay, Language contentLanguage)
        {
            // The language entity is reduced to its Id, cast to int, because the shared
            // content-language helper takes a plain language number.
            return new ConventionReleasesViewModel(
                conventionDay,
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<IRenviniaMediator>(),
                CreateContentLanguageViewModel((int)contentLanguage.Id),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IMepsUnit>());
        }

        public IPublicationsDownloadedViewModel CreateDownloaded()
        {
            // Unlike the by-type lists, no content-language view model is created here; the media
            // collection and IPopularityContest are passed as well.
            return new PublicationsDownloadedViewModel(
                _serviceLocator.GetInstance<IPublicationCollection>(),
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>(),
                _serviceLocator.GetInstance<IPopularityContest>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public IPublicationsPendingUpdatesViewModel CreatePendingUpdates()
        {
            return new PublicationsPendingUpdatesViewModel(
                _serviceLocator.GetInstance<IPublicationCollection>(),
                _serviceLocator.GetInstance<ICatalogClient>(),
                 _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public ILaunchItemViewModel CreateLaunchItem(string title, string icon)
        {
            // This needs no services, so the locator is not used; a null title or icon makes the
            // constructor throw.
            return new PublicationsLaunchItemViewModel(title, icon);
        }

        public IPeriodicalYearsLaunchViewModel CreatePeriodicalYears(
            IPublicationTypeSet publicationTypeSet,
            string icon,
            IEnumerable<int> issueYears,
            int contentLanguage)
        {
            // Passing this lets the launch view model create further view models through the same
            // generator and locator.
            return new PeriodicalYearsLaunchViewModel(
                publicationTypeSet,
                icon,
                issueYears,
                CreateContentLanguageViewModel(contentLanguage),
                this);
        }

        public IConventionReleasesLaunchViewModel CreateConventionReleases(
            IEnumerable<int> conventionDaysWithReleases,
            int contentLanguage)
        {
            // Besides the generator, this launch view model gets the settings store and IMepsUnit,
            // which the periodical-years one does not.
            return new ConventionReleasesLaunchViewModel(
                conventionDaysWithReleases,
                CreateContentLanguageViewModel(contentLanguage),
                _serviceLocator.GetInstance<ISettings>(),
                this,
                _serviceLocator.GetInstance<IMepsUnit>());
        }

        public Task<IPublicationTocViewModel> CreateToc(IPublicationCard pubCard)
        {
            // Resolved once, so the deferred language lookup below and the table-of-contents view
            // model use the same catalog client.
            var catalogClient = _serviceLocator.GetInstance<ICatalogClient>();

            // The language lambda does nothing until PublicationLanguageViewModel invokes it. It
            // then takes only the first current catalog and the first publication that catalog
            // finds for the card, and resolves a language selector for it from the locator at that
            // time. If no publication is found for the card, the sequence completes without
            // producing a selector.
            return PublicationTocViewModel.Create(
                pubCard,
                new PublicationLanguageViewModel(() => catalogClient
                    .CurrentCatalog
                    .Take(1)
                    .SelectMany(catalog => catalog.FindPublication(pubCard).Take(1))
                    .Select(publication => _serviceLocator
                        .GetInstance<ILanguageSelectorGenerator>()
                        .CreatePublicationLanguageSelector(publication))),
                _serviceLocator.GetInstance<IImageLocatorService>(),
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<IPublicationCollection>(),
                catalogClient,
                _serviceLocator.GetInstance<ILibraryInstallationService>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                this,
                _serviceLocator.GetInstance<IRemoteMediaOperationsGenerator>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                _serviceLocator.GetInstance<IFileStorage>(),
                _serviceLocator.GetInstance<IPreferences>());
        }

        public IPubSectionViewModel CreateTocSection(
            IPublication publication,
            PublicationViewItem rootViewItem,
            IReadOnlyDictionary<Document, Multimedia> multimediaDocuments,
            IRemoteMediaOperations remoteOperations)
        {
            // The sideloader, media collection and item generator are resolved on each call, while
            // the multimedia map and remote operations come from the caller.
            return new PubSectionViewModel(
                publication,
                rootViewItem,
                multimediaDocuments,
                remoteOperations,
                _serviceLocator.GetInstance<IMediaSideloader>(),
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        private PublicationBrowserLanguageViewModel CreateContentLanguageViewModel(int initialLanguage)
        {
            // Every public method that takes a content language sends it through here, so each
            // starts from that language number with a selector generator and IMepsUnit resolved at
            // creation.
            return PublicationBrowserLanguageViewModel.WithLanguage(
                initialLanguage,
                _serviceLocator.GetInstance<ILanguageSelectorGenerator>(),
                _serviceLocator.GetInstance<IMepsUnit>());
        }
    }
}
