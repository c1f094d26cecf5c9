/*
 * Creates the table-of-contents view model for one Bible book. The caller supplies the bible and
 * the book, and every other dependency is resolved from a service locator each time a view model
 * is created. The locator is chosen once, at construction.
 */
using CommonServiceLocator;
using ReactiveUI;

using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.Mediator;
using Bradano.Meps.XPlat.IO;

using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.ViewModels.Bible {
    public sealed class BibleNavigationViewModelGenerator : IBibleNavigationViewModelGenerator {
        private readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// The locator parameter is optional; passing one (for example in tests) avoids depending
        /// on global state.
        /// </summary>
        public BibleNavigationViewModelGenerator(IServiceLocator serviceLocator = null)
        {
            // When no locator is given, the ambient ServiceLocator.Current is captured here, so
            // whatever locator is current when the generator is constructed is used for its whole
            // lifetime.
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        public IBibleBookTocViewModel CreateBibleBook(
            IBible bible,
            Bradano.Meps.MepsUnit.Entity.BibleBook book
            )
        {
            // All twelve services are fetched on every call, so each new view model gets whatever
            // instances the locator's registrations yield at that moment.
            return new BibleBookTocViewModel(
                bible,
                book,
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<IMepsUnit>(),
                _serviceLocator.GetInstance<IPubMediaLibraryQueries>(),
                _serviceLocator.GetInstance<IMediaSideloader>(),
                _serviceLocator.GetInstance<ILibraryInstallationService>(),
                _serviceLocator.GetInstance<IBibleService>(),
                _serviceLocator.GetInstance<IConditionalExecutorProvider>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<ILanguageSelectorGenerator>(),
                _serviceLocator.GetInstance<IShareViewModelGenerator>(),
                _serviceLocator.GetInstance<IFileStorage>(),
                _serviceLocator.GetInstance<IPreferences>()
            );
        }
    }
}
