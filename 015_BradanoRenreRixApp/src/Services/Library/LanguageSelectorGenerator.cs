/*
 * Builds language-selector view models for a whole Bible, a single Bible book, a catalog
 * publication, and the media and publications browsers. Each create method resolves its
 * collaborators from the service locator at the moment it is called and hands them to a new view
 * model. Nothing is cached between calls, so every call yields a separate selector wired to
 * whatever the container returns at that time.
 */
using Bradano.RenreRix.App.Bible;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using CommonServiceLocator;
using PublicationLanguageSelectorViewModel = Bradano.RenreRix.App.ViewModels.Publications.PublicationLanguageSelectorViewModel;

namespace Bradano.RenreRix.App.Services.Library
{
    /// <summary>
    /// Provides language selector factories over the application's dependency injection infrastructure.
    /// </summary>
    public sealed class LanguageSelectorGenerator : ILanguageSelectorGenerator
    {
        /// <summary>
        /// For injecting interfaces directly into the constructor.
        /// </summary>
        readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// Provides language selector creation for the various channels.
        /// </summary>
        /// <param name="serviceLocator">
        /// Provides for injecting IInterfaces directly into the constructor.
        /// </param>
        public LanguageSelectorGenerator(IServiceLocator serviceLocator = null)
        {
            // When no locator is passed, the ambient ServiceLocator.Current is captured once here,
            // so it must already be configured before this generator is constructed.
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        /// <summary>
        /// Creates a language selector for the Bible channel.
        /// </summary>
        public IBibleLanguageSelectorViewModel CreateBibleLanguageSelector(IPublicationKey publicationKey)
        {
            // The catalog client, Bible service, item generator and publication collection are
            // resolved on every call. Whether two selectors share them depends only on how the
            // container registers each service.
            return new BibleLanguageSelectorViewModel(publicationKey,
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<IBibleService>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IPublicationCollection>());
        }

        /// <summary>
        /// Creates a language selector from a specific Bible Book.
        /// </summary>
        public IBibleLanguageSelectorViewModel CreateBibleBookLanguageSelector(IPublicationKey publicationKey, int bookNumber)
        {
            // Takes the same four services as the whole-Bible selector, with the book number added
            // to scope the selector to one book of that publication.
            return new BibleBookLanguageSelectorViewModel(publicationKey, bookNumber,
                _serviceLocator.GetInstance<ICatalogClient>(),
                _serviceLocator.GetInstance<IBibleService>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IPublicationCollection>());
        }

        public IPublicationLanguageSelectorViewModel CreatePublicationLanguageSelector(ICatalogPublication catalogPublication)
        {
            // Only the library item generator is resolved here; everything else the selector needs
            // must come from the catalog publication it is given.
            return new PublicationLanguageSelectorViewModel(catalogPublication, _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public ILanguageSelectorViewModel CreateMediaBrowserLanguageSelector(int currentLanguage)
        {
            // IMepsUnit is resolved twice, once for the provider and once for the selector. They
            // are the same object only if the container registers it as a single instance.
            return new BrowserLanguageSelectorViewModel(
                languageProvider: new MediaBrowserLanguageProvider(
                    _serviceLocator.GetInstance<Meps.Unit.IMepsUnit>(),
                    _serviceLocator.GetInstance<Bradano.Meps.Mediator.IMediatorClient>(),
                    _serviceLocator.GetInstance<Meps.JWMedia.IMediaCollection>()),
                currentLanguage,
                mepsUnit: _serviceLocator.GetInstance<Meps.Unit.IMepsUnit>());
        }

        public ILanguageSelectorViewModel CreatePublicationsBrowserLanguageSelector(int currentLanguage)
        {
            // Mirrors the media browser selector, but its language provider draws on the catalog
            // client and the installed publication collection instead of the mediator client and
            // media collection.
            return new BrowserLanguageSelectorViewModel(
                languageProvider: new PublicationsBrowserLanguageProvider(
                    _serviceLocator.GetInstance<Meps.Unit.IMepsUnit>(),
                    _serviceLocator.GetInstance<ICatalogClient>(),
                    _serviceLocator.GetInstance<IPublicationCollection>()),
                currentLanguage: currentLanguage,
                mepsUnit: _serviceLocator.GetInstance<Meps.Unit.IMepsUnit>());
        }
    }
}
