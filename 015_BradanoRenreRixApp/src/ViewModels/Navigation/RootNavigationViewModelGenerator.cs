/*
 * Builds the root view models for the four top-level sections: Bible, publications, media and
 * playlists. Each dependency is resolved from a service locator at the moment a root is created,
 * and each call constructs a new root view model. The publications and media roots first get a
 * content language view model set to the preferred language, built from settings and a language
 * selector generator, and that view model is passed into the root.
 */
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.App.ViewModels.Navigation
{
  public sealed class
    RootNavigationViewModelGenerator : IRootNavigationViewModelGenerator
  {
    /// <summary>
    /// Every dependency of the roots is resolved through this locator when a Create method runs, so
    /// registrations must be complete before then.
    /// </summary>
    private readonly IServiceLocator _serviceLocator;

    public RootNavigationViewModelGenerator(IServiceLocator? serviceLocator = null)
    {
      // Without an explicit locator, the global ServiceLocator.Current is read once here. That
      // means it must already be set, and later changes to it do not affect this instance.
      _serviceLocator = serviceLocator ?? ServiceLocator.Current;
    }

    public IBibleViewModel CreateBibleRoot()
    {
      return new BibleViewModel(
        _serviceLocator.GetInstance<IBibleService>(),
        _serviceLocator.GetInstance<IPublicationCollection>(),
        _serviceLocator.GetInstance<ICatalogClient>(),
        _serviceLocator.GetInstance<ILibraryInstallationService>(),
        _serviceLocator.GetInstance<IMepsUnit>(),
        _serviceLocator.GetInstance<Services.Library.ILanguageSelectorGenerator>(),
        _serviceLocator.GetInstance<IBibleNavigationViewModelGenerator>(),
        _serviceLocator.GetInstance<IShareViewModelGenerator>());
    }

    public IPublicationsLaunchViewModel CreatePublicationsRoot()
    {
      // The preferred language comes from stored settings and is resolved against the MEPS unit.
      PublicationBrowserLanguageViewModel contentLanguage =
        PublicationBrowserLanguageViewModel.WithPreferredLanguage(
          _serviceLocator.GetInstance<IMepsUnit>(),
          _serviceLocator.GetInstance<ISettings>(),
          _serviceLocator.GetInstance<Services.Library.ILanguageSelectorGenerator>());
      return new PublicationsRootLaunchViewModel(contentLanguage, _serviceLocator.GetInstance<ICatalogClient>(),
        _serviceLocator.GetInstance<IRenviniaMediator>(), _serviceLocator.GetInstance<IPublicationCollection>(),
        _serviceLocator.GetInstance<IMepsUnit>(), _serviceLocator.GetInstance<IPublicationNavigationViewModelGenerator>());
    }

    public IMediaLaunchViewModel CreateMediaRoot()
    {
      // Unlike the publications language view model, the media one also needs the mediator
      // service.
      MediaBrowserLanguageViewModel contentLanguage =
        MediaBrowserLanguageViewModel.WithPreferredLanguage(
          _serviceLocator.GetInstance<IMepsUnit>(),
          _serviceLocator.GetInstance<ISettings>(),
          _serviceLocator.GetInstance<IRenviniaMediator>(),
          _serviceLocator.GetInstance<Services.Library.ILanguageSelectorGenerator>());
      return new MediaLaunchViewModel(contentLanguage, _serviceLocator.GetInstance<IMepsUnit>(),
        _serviceLocator.GetInstance<IRenviniaMediator>(), _serviceLocator.GetInstance<IMediaCollection>(),
        _serviceLocator.GetInstance<IMediaNavigationViewModelGenerator>());
    }

    public IPlaylistsLaunchViewModel CreatePlaylistsRoot()
    {
      // The playlists root takes no content language view model; it uses only user data, the
      // playlist generator and file storage.
      return new PlaylistsLaunchViewModel(_serviceLocator.GetInstance<IUserdataProvider>(),
        _serviceLocator.GetInstance<IPlaylistViewModelGenerator>(), _serviceLocator.GetInstance<IFileStorage>());
    }
  }
}
