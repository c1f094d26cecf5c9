/*
 * Creates the media tab's launch tiles and the view-models each tile opens, resolving their
 * services from a service locator at the moment each one is built. MediaLaunchViewModel calls it
 * once per tile and once per selection, so every call returns a new instance.
 */
namespace Bradano.RenreRix.App.ViewModels.Media
{
    using CommonServiceLocator;
    using System.Reactive.Linq;
    using Bradano.RenreRix.App.Services.Library;
    using Bradano.RenreRix.Meps.JWMedia;
    using Bradano.RenreRix.Meps.Metrics;
    using Bradano.RenreRix.Meps.Unit;
    using Bradano.RenreRix.Services.Images;
    using Bradano.RenreRix.Services.Mediator;
    using Bradano.Meps.MepsUnit.Entity;
    using Bradano.Meps.Mediator.Entity;
    using Bradano.Meps.Mediator;
    using Bradano.RenreRix.App.ViewModels.Library;

    public sealed class MediaNavigationViewModelGenerator : IMediaNavigationViewModelGenerator
    {
        private readonly IServiceLocator _serviceLocator;

        public MediaNavigationViewModelGenerator(IServiceLocator? serviceLocator = null)
        {
            // With no locator passed in, ServiceLocator.Current is read once here and used for all
            // later lookups.
            _serviceLocator = serviceLocator ?? ServiceLocator.Current;
        }

        public ILaunchItemViewModel CreateLaunchItem(string title, ICategory? category = null)
        {
            // Only the image cache is resolved here; the title and category pass straight to the
            // tile.
            return new MediaLaunchItemViewModel(
                title,
                category,
                _serviceLocator.GetInstance<IRemoteImageCache>());
        }

        public IMediaDownloadedViewModel CreateDownloaded()
        {
            return new MediaDownloadedViewModel(
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<IRenviniaMediator>(),
                _serviceLocator.GetInstance<IMepsUnit>(),
                _serviceLocator.GetInstance<IPopularityContest>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        public IMediaByTypeViewModel CreateVideoCategory(Bradano.Meps.Mediator.Entity.ICategory category, Language contentLanguage)
        {
            // The category view gets its own content-language view-model built for the passed
            // language instead of the launch screen's injected one.
            return new MediaByTypeViewModel(
                category,
                CreateContentLanguage(contentLanguage),
                _serviceLocator.GetInstance<IMediatorClient>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>(),
                _serviceLocator.GetInstance<IMepsUnit>());
        }

        public IMediaPendingUpdatesViewModel CreatePendingUpdates()
        {
            return new MediaPendingUpdatesViewModel(
                _serviceLocator.GetInstance<IMediaCollection>(),
                _serviceLocator.GetInstance<IRenviniaMediator>(),
                _serviceLocator.GetInstance<ILibraryItemViewModelGenerator>());
        }

        private IContentLanguageViewModel CreateContentLanguage(Language contentLanguage)
        {
            // Wraps the given Language in an IContentLanguageViewModel through
            // MediaBrowserLanguageViewModel.WithLanguage, supplying the mediator,
            // language-selector generator and unit it takes.
            return MediaBrowserLanguageViewModel.WithLanguage(
                contentLanguage,
                _serviceLocator.GetInstance<IRenviniaMediator>(),
                _serviceLocator.GetInstance<ILanguageSelectorGenerator>(),
                _serviceLocator.GetInstance<IMepsUnit>());
        }
    }
}
