using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using CommonServiceLocator;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using Splat;
using Bradano.RenreRix.App.Navigation;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Projection;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Forms.Navigation;
using Bradano.RenreRix.Forms.Pages;
using Bradano.RenreRix.Forms.Pages.Bible;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.Meps.XPlat.Plugins;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.MepsUnit;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

// ReSharper disable AssignNullToNotNullAttribute

namespace Bradano.RenreRix.Forms
{
    public partial class App: Application, IEnableLogger, IAppLifecycleService, IGatekeeperClient
    {
        const string AppCenteriOSGuid = "<appcenter-ios-app-secret>";
        const string AppCenterAndroidGuid = "<appcenter-android-app-secret>";
        const string AppCenterWindowsGuid = "<appcenter-uwp-app-secret>";

        public App()
        {
            OnboardingComplete = _onboardingCompleteSubject.AsObservable();
            OnInitialized();

            // Queued here and run once when the state machine first reaches Initialized, which
            // happens at the end of OnInitialized.
            RunAtState(AppState.Initialized, UpdateCatalog);
            RunAtState(AppState.Initialized, () =>
            {
                // OnboardingTipAvailable is a static readonly field that is never assigned, so it
                // holds false and the tip branch does not run; onboarding completes immediately.
                if (OnboardingTipAvailable)
                    ShowCoachingTip();
                else
                    _stateMachine.Fire(AppStateTrigger.OnboardingComplete);
            });
            RunAtState(AppState.Onboarded, () =>
            {
                // The replay buffer of one lets subscribers that attach after onboarding still
                // receive the completion signal.
                _onboardingCompleteSubject.OnNext(Unit.Default);
                // The subscription is kept alive (keepSubscriberReferenceAlive is true), so it has
                // to be released here once onboarding finishes.
                _onboardingCompleteDisposable?.Dispose();
            });
        }

        public AppLifecycleState LifecycleState { get; private set; }

        public IObservable<Unit> OnboardingComplete { get; }

        public void HandleFinderLinkNavigation(INavigationRequest finderLinkNav)
        {
            // Using .Take(1) and then ForEach ensures we don't block waiting -- if we use First()
            //  we could block forever if we never get a navigation provider.
            _navigationProvider
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(navProvider =>
                {
                    // A navigation request that arrives before OnInitialized has published a
                    // provider waits in Take(1) until one is replayed. If the platform is
                    // unsupported, no provider is ever published and the request is dropped.
                    Navigate(finderLinkNav, navProvider());
                });
        }

        /// <summary>
        /// Pushes what the link leads to on the current tab (a player, a table of contents, a Bible
        /// book), switches to the Bible tab for a Bible, asks before downloading a publication the
        /// link needs, and answers the link's dialogs; then has the link load.
        /// </summary>
        private static async void Navigate(INavigationRequest finderLinkNav, INavigation navigation)
        {
            var interactions = new FinderNavInteractions();
            interactions.Inform.RegisterHandler(context => context.HandleInformAsync());
            interactions.Prompt.RegisterHandler(context => context.Input == PromptDialog.PendingUpdate
                ? context.HandlePendingUpdatePromptAsync(AppResources.label_pending_updates)
                : context.HandleGatekeeperPromptAsync());

            // Not disposed when Load returns: the pushes observed on the main thread arrive after it.
            var navigationRequests = new CompositeDisposable(
                finderLinkNav.PlayVideo.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(player => navigation.PushPlayerAsync(player)),
                finderLinkNav.NavigateToToc.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(toc => navigation.PushAsync(new PublicationTocPage(toc))),
                finderLinkNav.NavigateToBibleBook.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(book => navigation.PushAsync(new BibleBookPage(book))),
                finderLinkNav.NavigateToBible
                    .Subscribe(_ => ServiceLocator.Current.GetInstance<IEventAggregator>()
                        .GetEvent<NavigationRequestEvent<Type>>().Publish(typeof(IBibleViewModel))),
                finderLinkNav.PromptPublicationDownload.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async prompt =>
                    {
                        var result = await Dialogs.ConfirmAsync(prompt.Title, prompt.DownloadSize, AppResources.action_download, AppResources.action_cancel);
                        await (result.Accepted ? prompt.Download : prompt.Cancel).Execute();
                    }));

            await finderLinkNav.Load(interactions);
        }

        /// <summary>
        /// Perform an action when the app enters a specific application state.
        ///
        /// The specified action is always guaranteed to be called exactly *once*.
        ///
        /// Cannot be used to subscribe to OnSleep/OnStart because in this case state
        /// is persisted between app restarts, so state-based actions might trigger on
        /// launch rather than when the app was sent to the background and then resumed
        /// again.
        ///
        /// Use AppLifecycleState for subscribing to sleep/wake specifically.
        /// </summary>
        /// <param name="state">The state to perform the action at.</param>
        /// <param name="action">The action to perform at the desired state.</param>
        public void RunAtState(AppState state, Action action) => _stateMachine.RunAtState(state, action);

        /// <summary>
        /// OnStart is async void as well; it can run while OnInitialized is still awaiting the file
        /// upgrade.
        /// </summary>
        protected override async void OnStart()
        {
            LifecycleState = AppLifecycleState.Running;

            ////
           // Start analytics
          ////
         if (DeviceInfo.Platform != DevicePlatform.Android || DeviceInfo.Version >= new Version ("5.0")) {
                 AppCenter.Start(
                     "ios=" + AppCenteriOSGuid
                     + ";uwp=" + AppCenterWindowsGuid
                     + ";android=" + AppCenterAndroidGuid,
                     typeof (Analytics), typeof (Crashes)
                 );

             var offlineModeEnabled = this.Gatekeeper().GetIsLocked("offline_mode_gate_locked");

             // Both toggles are set on every start, so turning offline mode on or off takes effect
             // at the next launch.
             await Analytics.SetEnabledAsync (!offlineModeEnabled);
             await Crashes.SetEnabledAsync (!offlineModeEnabled);

             // Nothing is tracked while offline mode is locked, because Analytics has just been
             // disabled.
             if (!offlineModeEnabled) {
                var properties = new Dictionary<string, string> () {
                    { "Version", DeviceInfo.Version.ToString () }
                 };
                 Analytics.TrackEvent ("Session starting", properties);
             }
            }

           // Configure file broker with string resources
           var fileBrokerUIOptions = FileBroker.Current.UIOptions;
            
            fileBrokerUIOptions.CancelText = AppResources.action_cancel;
            fileBrokerUIOptions.DoneText = AppResources.action_done;
            fileBrokerUIOptions.FilePickerTitle = AppResources.action_import_file;
            fileBrokerUIOptions.ImportedFilesCompletedTitle = AppResources.message_file_import_complete;
            fileBrokerUIOptions.ImportedFilesInitialTitle = AppResources.message_file_importing_title;
            fileBrokerUIOptions.InstallationFailedTitle = AppResources.message_install_failure_title;
            fileBrokerUIOptions.OkText = AppResources.action_ok;
            fileBrokerUIOptions.PickedFilenameInvalidatedMessage = AppResources.message_file_wrong;
            fileBrokerUIOptions.PickedFilenameInvalidatedTitle = AppResources.message_file_wrong_title;
            fileBrokerUIOptions.InstallationFailedMessage = AppResources.message_install_failure;

            // Configure media strings
            var configStrings = GlobalConfiguration.Strings;
            configStrings.SourceButtonLabel = AppResources.message_select_video_size_title;
            configStrings.PlaybackRateButtonLabel = AppResources.label_playback_speed;
        }

        protected override void OnSleep()
        {
            LifecycleState = AppLifecycleState.Suspended;
        }

        protected override void OnResume()
        {
            LifecycleState = AppLifecycleState.Running;

            // Every resume retries the catalog update, which also honours offline mode.
            UpdateCatalog();
        }
            

        /// <summary>
        /// OnInitialized is async void and is called from the constructor, so the constructor
        /// returns before the awaited upgrade finishes, and any exception goes to the
        /// synchronization context.
        /// </summary>
        private async void OnInitialized()
        {
            ConfigureAppStateMachine();

            // ReSharper disable once Xamarin.XamlILSharpCheck
            InitializeComponent();

            AppDependencies.Resolver.RegisterConstant(this, typeof(IAppLifecycleService));
            AppDependencies.Resolver.RegisterConstant(new ProjectionPreferences(null, null), typeof(IProjectionPreferences));

            // In order to allow continuations to go back onto the UI thread, we must
            //  register the Synchronization Context with the Dependency Resolver.
            AppDependencies.Resolver.RegisterConstant(SynchronizationContext.Current, typeof(SynchronizationContext));
            SynchronizationContext.SetSynchronizationContext(SynchronizationContext.Current);

            // Register Coaching Tips
            RegisterCoachingTips();

            // Check build number to see if any bundled files need to be updated
            var settings = ServiceLocator.Current.GetInstance<ISettings>();
            // This has to run before the saved revision is read, so that values stored under older
            // keys are carried over first.
            AppInstallationService.UpgradeBuildRevisionSettings(settings, BuildRevisionKey, AppVersionKey);
            var lastSavedBuildRevision = settings.GetValueOrDefaultSafely(BuildRevisionKey, NonexistentBuildRevision);
            var newBuildRevision = ServiceLocator.Current.GetInstance<IFileStorage>().AppPackage.BuildRevision;
            // A differing revision in either direction, downgrade included, triggers the upgrade.
            // The new revision is saved only after OnAppInstalledAsync finishes, so if it fails or
            // the app is killed partway, the upgrade runs again on the next launch.
            if (newBuildRevision != lastSavedBuildRevision)
            {
                ServiceLocator.Current.GetInstance<IMepsUnitProvider>().MarkForUpdate();
                
                // Set it to the initialization page since we're updating files.
                //
                // Await OnAppInstalledAsync so we are sure all files are in place
                //  before we create the TabbedPage object.
                MainPage = new InitializationPage();
                await ServiceLocator.Current.GetInstance<IAppInstallationService>().OnAppInstalledAsync(lastSavedBuildRevision, newBuildRevision);
                settings.AddOrUpdateValue(BuildRevisionKey, newBuildRevision);
            }

            // The result is thrown away. The call only forces the service to be created so that it
            // starts running.
            ServiceLocator.Current.GetInstance<ISideloadAggregatorService>();

            IEventAggregator linkNotificationAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();

            var child = new TabbedNavigationViewModel(
                linkNotificationAggregator,
                ServiceLocator.Current.GetInstance<IRootNavigationViewModelGenerator>());
            // Any other platform throws here, after the files may already have been upgraded, and
            // before InitializationComplete is fired. The Initialized actions then never run.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    var tabbedPage = new TabbedPageDroid(child);
                    MainPage = tabbedPage;
                    // A factory is published rather than a navigation instance, so every link is
                    // resolved against whichever tab is current when the link arrives.
                    _navigationProvider.OnNext(() => tabbedPage.CurrentPage.Navigation);
                    RegisterCoachingTipPresenter(tabbedPage, linkNotificationAggregator);
                    break;
                case Device.iOS:
                    var iosTabbedPage = new TabbedPageiOS(child);
                    MainPage = iosTabbedPage;
                    _navigationProvider.OnNext(() => iosTabbedPage.CurrentPage.Navigation);
                    RegisterCoachingTipPresenter(iosTabbedPage, linkNotificationAggregator);
                    break;
                case Device.UWP:
                    // Below a width of 599 the Windows tabs switch to compact mode.
                    var winTabbedPage = new TabbedPageWindows(child) {
                                            CompactModeThresholdWidth = 599.0,
                                        }; 
                    MainPage = winTabbedPage;
                    _navigationProvider.OnNext(() => winTabbedPage.CurrentPage.Navigation);
                    // No coaching tip presenter is registered on UWP.
                    break;
                default:
                    throw new NotImplementedException("Platform not supported.");
            }

            var serviceNavigation = new ServiceNavigation(
                child.WhenAnyValue(x => x.SelectedChild)
                    .Where(selectedChild => selectedChild != null)
                    .Select(selectedChild => selectedChild.NavigationState));
            AppDependencies.Resolver.RegisterConstant<IServiceNavigation>(serviceNavigation);

            // Lazily constant-register a view presentation service s.t. it can easily be 
            //  accessed by the services to unwind DI.
            AppDependencies.Resolver.RegisterLazySingleton<IViewPresentationService>(() =>
                new ViewPresentationService(serviceNavigation));

            // This must come last: the Initialized actions, the catalog update and onboarding,
            // rely on the services and MainPage set up above.
            _stateMachine.Fire(AppStateTrigger.InitializationComplete);
        }

        private void ConfigureAppStateMachine()
        {
            _stateMachine.Configure(AppState.NotInitialized)
                .Permit(AppStateTrigger.InitializationComplete, AppState.Initialized);

            _stateMachine.Configure(AppState.Initialized)
                .Permit(AppStateTrigger.OnboardingComplete, AppState.Onboarded);
        }

        private void UpdateCatalog()
        {
            // The same gate name as in OnStart; locking it turns off network catalog refreshes.
            var shouldUpdateCatalog = !this.Gatekeeper().GetIsLocked("offline_mode_gate_locked");

            if (shouldUpdateCatalog)
            {
                ServiceLocator
                    .Current
                    .GetInstance<ICatalogClient>()
                    .CurrentCatalog
                    .FirstAsync()
                    .SelectMany(catalog => catalog.Update())
                    .Where(success => !success) // only warn if there was a failure
                    .Do(_ => this.Log().Warn("Catalog update could not be completed."))
                    .Catch((Exception ex) =>
                    {
                        this.Log().Error("Error attempting to update the catalog", ex);
                        // Returning false ends the sequence quietly, so a failed update never
                        // reaches Subscribe as an error.
                        return Observable.Return(false);
                    }).Subscribe();
            }
        }

        private void RegisterCoachingTips()
        {
            var coachingTipCoordinator = ServiceLocator.Current.GetInstance<ICoachingTipCoordinator>();

            coachingTipCoordinator.RegisterForDeferredPublish<CoachingTipPresentationPayloadLottie>(CoachingTipCoordinator.PlaylistButtonTriggeredTip);
            coachingTipCoordinator.RegisterForDeferredPublish<IReadOnlyList<CoachingTipPresentationPayloadLottie>>(CoachingTipCoordinator.PlaylistsUpdatedTip);
            coachingTipCoordinator.RegisterForDeferredPublish<CoachingTipPresentationPayloadLottie>(CoachingTipCoordinator.MenuPlaylistButtonTriggeredTip);
            coachingTipCoordinator.RegisterForDeferredPublish<CoachingTipPresentationPayloadLottie>(CoachingTipTrigger.AttemptPlaylistActionWhileMediaOffline);
        }
        
        /// <summary>
        /// The coaching tips show over the tabs through the registered presenter; the onboarding
        /// tip is registered here, once the tabs are the main page, so that processing it ends
        /// onboarding.
        /// </summary>
        private void RegisterCoachingTipPresenter(Page page, IEventAggregator aggregator)
        {
            ServiceLocator.Current.GetInstance<ICoachingTipCoordinator>()
                .RegisterForDeferredPublish<CoachingTipPresentationPayloadLottie>(CoachingTipCoordinator.OnboardingComplete);
        }
        
        private void ShowCoachingTip()
        {
            var aggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();

            const string onboardingTipAnimationLocationFormat = "coach_whatsnew_playlist.json";

            aggregator
                .GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
                .Publish(new CoachingTip<CoachingTipPresentationPayloadLottie>(
                    CoachingTipCoordinator.OnboardingComplete,
                    new CoachingTipPresentationPayloadLottie(
                        AppResources.message_whatsnew_title.Replace("{version}", "3.0"),
                        AppResources.message_whatsnew_playlists,
                        onboardingTipAnimationLocationFormat
                    ),
                    false
                ));

            // Assume we always get notified eventually, because we could
            //  have a programming error and fail to register coaching tip
            //  coordinator with the main app tabs' view presenter, which
            //  would block the app indefinitely.
            _onboardingCompleteDisposable = aggregator
                .GetEvent<CoachingTipProcessedEvent<CoachingTipTrigger>>()
                .Subscribe( _ => { _stateMachine.Fire(AppStateTrigger.OnboardingComplete); }, 
                        ThreadOption.BackgroundThread, true,
                    tip => tip == CoachingTipCoordinator.OnboardingComplete);
        }

        // Constants used for tracking the current build version
        const string AppVersionKey = "app_version_key";
        const string BuildRevisionKey = "build_revision_key";
        /// <summary>
        /// Never assigned, so it is 0. On a first install no saved revision exists, which makes the
        /// comparison below differ and forces the bundled-file upgrade.
        /// </summary>
        static readonly long NonexistentBuildRevision;

        // Whether or not our currently-downloaded version of the app 
        //  supports displaying coaching tips during onboarding.
        static readonly bool OnboardingTipAvailable;

        /// <summary>
        /// The machine starts in NotInitialized and can only move forward: NotInitialized to
        /// Initialized to Onboarded. Firing a trigger that isn't permitted from the current state
        /// is rejected by the state machine.
        /// </summary>
        readonly ReactiveStateMachine<AppState, AppStateTrigger> _stateMachine =
            new ReactiveStateMachine<AppState, AppStateTrigger>(AppState.NotInitialized);

        SubscriptionToken _onboardingCompleteDisposable;

        /// <summary>
        /// A buffer of one means late subscribers still see the single completion.
        /// </summary>
        readonly ReplaySubject<Unit> _onboardingCompleteSubject = new ReplaySubject<Unit>(1);

        /// <summary>
        /// Replays the most recent factory, so link requests made later get the current one without
        /// waiting.
        /// </summary>
        readonly ReplaySubject<Func<INavigation>> _navigationProvider = new ReplaySubject<Func<INavigation>>(1);
    }
}
