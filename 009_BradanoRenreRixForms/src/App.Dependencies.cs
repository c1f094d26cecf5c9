/*
 * Sets up the app's dependency registration and adds small nested helper types to the partial App
 * class. SetLocatorProvider points CommonServiceLocator at Splat's current locator, and Initialize
 * fills Splat's mutable resolver. Initialize runs the Core, Meps and Services registrars first and
 * then registers app-level services. Lazy singletons are built on their first resolve and then
 * shared, while constants are created at the moment Initialize registers them.
 */
using CommonServiceLocator;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Prism.Events;
using Splat;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.Core.Resources;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Forms.Navigation;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms
{
    using System;
    using System.Reactive;
    using ReactiveUI;
    using Xamarin.Essentials.Implementation;
    using Xamarin.Essentials.Interfaces;
    using Xamarin.Forms;

    public partial class App : Application, IEnableLogger, IAppLifecycleService, IGatekeeperClient
    {
        /// <summary>
        /// Private enum with two values, each naming an event that can move the app from one state
        /// to another.
        /// </summary>
        private enum AppStateTrigger
        {
            InitializationComplete,
            OnboardingComplete
        }

        /// <summary>
        /// Provides the two dialog interactions that IDialogInteractionViewModel requires. Each
        /// ReactiveUI Interaction throws an UnhandledInteractionException if it is invoked before
        /// any handler is registered, so a view has to register handlers before these are used.
        /// </summary>
        private sealed class FinderNavInteractions : IDialogInteractionViewModel
        {
            public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

            public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();
        }

        /// <summary>
        /// Exposes an existing navigation-state observable through IServiceNavigation. It only
        /// stores the reference and does not subscribe to it.
        /// </summary>
        private sealed class ServiceNavigation : IServiceNavigation
        {
            internal ServiceNavigation(IObservable<NavigationState> currentNavigation)
            {
                CurrentNavigation = currentNavigation;
            }

            public IObservable<NavigationState> CurrentNavigation { get; }
        }
    }

    public static class AppDependencies
    {
        /// <summary>
        /// Captured once from Locator.CurrentMutable when this static class is initialized. If
        /// Splat's locator is replaced after that, this field still points to the old resolver.
        /// </summary>
        public static readonly IMutableDependencyResolver Resolver = Locator.CurrentMutable;

        public static void SetLocatorProvider()
        {
            // CommonServiceLocator calls this provider every time ServiceLocator.Current is read.
            // Each read therefore creates a new SplatServiceLocator wrapper over whatever
            // Locator.Current is at that moment.
            ServiceLocator.SetLocatorProvider(() => new SplatServiceLocator(Locator.Current));
        }

        public static void Initialize()
        {
            // Splat returns the most recent registration for a type. Anything registered after
            // this call for the same interface replaces what the shared registrars set up, so the
            // order of these calls matters.
            RenreRix.Core.DependencyRegistrar.Register(Resolver);

            // CrossSettings.Current is read now, and that single instance is returned for every
            // ISettings resolve.
            Resolver.RegisterConstant<ISettings>(CrossSettings.Current);

            RenreRix.Meps.DependencyRegistrar.Register(Resolver);

            RenreRix.Services.DependencyRegistrar.Register(Resolver);

            Resolver.RegisterLazySingleton<ICoachingTipCoordinator>(() => new CoachingTipCoordinator());

            Resolver.RegisterLazySingleton<ICoachingTipPresenter>(() => new CoachingTipPresenter());

            Resolver.RegisterLazySingleton<ISideloadAggregatorService>(() => new SideloadAggregatorService());

            Resolver.RegisterLazySingleton<IUIStringResolver<MediaSideloadAttemptResult, FilenameInfo>>(() => new MediaSideloadAttemptResultStringResolver());

            // Unlike the lazy singletons below, this instance is created immediately, while
            // Initialize is running.
            Resolver.RegisterConstant<IConnectivity>(new ConnectivityImplementation());

            Resolver.RegisterLazySingleton<IMediaMarkerViewModelGenerator>(() => new MediaMarkerViewModelGenerator());

            // DependencyService.Get runs only on the first resolve, so Xamarin.Forms must be
            // initialized by then. The registered type is INativeViewService, inferred from the
            // lambda's return type.
            Resolver.RegisterLazySingleton(() => DependencyService.Get<INativeViewService>());

            Resolver.RegisterLazySingleton<IRemoteMediaOperationsGenerator>(() => new RemoteMediaOperationsGenerator());

            Resolver.RegisterLazySingleton<IShareViewModelGenerator>(() => new ShareViewModelGenerator());

            Resolver.RegisterLazySingleton<IUserdataProvider>(() => new UserdataProvider());

            Resolver.RegisterLazySingleton<IPlaylistItemInfoLoader>(() => new PlaylistItemInfoLoader());

            Resolver.RegisterLazySingleton<IPlaylistPreferences>(() => new PlaylistPreferences());

            Resolver.RegisterLazySingleton<IPlaylistItemRemediator>(() => new PlaylistItemRemediator());

            Resolver.RegisterLazySingleton<IPlaylistItemAdder>(() => new PlaylistItemAdder());

            Resolver.RegisterLazySingleton<IInstallationTracker>(() => new InstallationTracker());

            Resolver.RegisterLazySingleton<IConditionalExecutorProvider>(() => new ConditionalExecutorProvider());

            Resolver.RegisterLazySingleton<IPubMediaLibraryQueries>(() => new PubMediaLibraryQueries());

            Resolver.RegisterLazySingleton<IPlayerViewModelGenerator>(() => new PlayerViewModelGenerator());

            Resolver.RegisterLazySingleton<IPlaylistViewModelGenerator>(() => new PlaylistViewModelGenerator());

            Resolver.RegisterLazySingleton<IPlaylistSelectorViewModelGenerator>(() => new PlaylistSelectorViewModelGenerator());

            Resolver.RegisterLazySingleton<ILibraryItemViewModelGenerator>(() => new LibraryItemViewModelGenerator());

            Resolver.RegisterLazySingleton<ILibraryNavigationViewModelGenerator>(() => new LibraryNavigationViewModelGenerator());

            Resolver.RegisterLazySingleton<IHomeNavigationViewModelGenerator>(() => new HomeNavigationViewModelGenerator());

            Resolver.RegisterLazySingleton<ILanguageSelectorGenerator>(() => new LanguageSelectorGenerator());

            Resolver.RegisterLazySingleton<IBibleNavigationViewModelGenerator>(() => new BibleNavigationViewModelGenerator());

            Resolver.RegisterLazySingleton<IRootNavigationViewModelGenerator>(() => new RootNavigationViewModelGenerator());

            Resolver.RegisterLazySingleton<IPublicationNavigationViewModelGenerator>(() => new PublicationNavigationViewModelGenerator());

            Resolver.RegisterLazySingleton<IMediaNavigationViewModelGenerator>(() => new MediaNavigationViewModelGenerator());

            // A single EventAggregator is shared by every resolver. Subscriptions and publications
            // therefore meet in one place across the whole app.
            Resolver.RegisterLazySingleton<IEventAggregator>(() => new EventAggregator());
        }
    }
}
