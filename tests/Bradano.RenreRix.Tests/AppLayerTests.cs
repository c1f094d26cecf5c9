using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.Projection;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.App.ViewModels.Bible;
using Bradano.RenreRix.App.ViewModels.Home;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.App.ViewModels.Player.Markers;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.UserData;
using Prism.Events;
using Splat;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The App layer's view models as its generators create them, on the services AppServices wires.
    /// </summary>
    [Collection("Network")]
    public class AppLayerTests : IGatekeeperClient
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        [Fact]
        public async Task SettingsChangeTheEndAndStartActionsTheTogglesAndBackUpAndRestore()
        {
            AppLayer.Start();
            var preferences = AppServices.Get<IPlaylistPreferences>();
            var settings = new SettingsViewModel(DeviceOs.Android, "1.2.3", preferences, AppServices.Get<IProjectionPreferences>(),
                AppServices.Get<ICatalogSelector>(), AppServices.Get<IBackupRestoreService>(), AppServices.Get<ILibraryInstallationService>(),
                AppServices.Get<ISideloadAggregatorService>(), AppServices.Get<IFileStorage>(), AppServices.Get<IPreferences>());
            settings.RequestDefaultEndAction.RegisterHandler(choice => choice.SetOutput(choice.Input[3]));
            settings.RequestStartAction.RegisterHandler(choice => choice.SetOutput(choice.Input[1]));
            string saved = null;
            settings.BackupFileCreated.RegisterHandler(file =>
            {
                saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.renrerix");
                File.Copy(file.Input, saved);
                file.SetOutput(Unit.Default);
            });
            settings.SelecteRestoreLocation.RegisterHandler(pick => pick.SetOutput(new FileResult(saved)));

            Assert.Equal(EndAction.Repeat, await settings.ChangeDefaultEndAction.Execute().ToTask().WaitAsync(Wait));
            Assert.Equal(EndAction.Repeat, await preferences.DefaultEndAction.FirstAsync());
            Assert.Equal(StartAction.Pause, await settings.ChangeStartAction.Execute().ToTask().WaitAsync(Wait));
            Assert.Equal((settings.CurrentDefaultEndAction, settings.CurrentStartAction), ("Repeat", "Pause"));
            Assert.Equal("Version 1.2.3", settings.AppVersionLabel);

            settings.CanStreamOverCellular = false;
            Assert.True(this.Gatekeeper().GetIsLocked("stream_over_cellular_gate_locked"));
            settings.CanStreamOverCellular = true;

            await (await AppServices.Get<IUserdataProvider>().Userdata.FirstAsync()).PlaylistCollection.CreatePlaylistAsync("Backed up");
            var restored = AppServices.Get<IBackupRestoreService>().UserdataChanged.FirstAsync().ToTask();
            await settings.CreateBackup.Execute().ToTask().WaitAsync(Wait);
            Assert.True(File.Exists(saved));
            await settings.RestoreBackup.Execute().ToTask().WaitAsync(Wait);
            await restored.WaitAsync(Wait);
            Assert.False(settings.RestoreBackupIsRunning);
        }
    }

    /// <summary>
    /// The App layer's services registered as AppDependencies.Initialize registers them, after AppServices.
    /// </summary>
    internal static class AppLayer
    {
        private static readonly Lazy<Tips> Started = new Lazy<Tips>(() =>
        {
            AppServices.Start();
            var resolver = Locator.CurrentMutable;
            var tips = new Tips();
            resolver.RegisterConstant<ICoachingTipPresenter>(tips);
            resolver.RegisterLazySingleton<ICoachingTipCoordinator>(() => new CoachingTipCoordinator());
            resolver.RegisterLazySingleton<IMediaMarkerViewModelGenerator>(() => new MediaMarkerViewModelGenerator());
            resolver.RegisterLazySingleton<IRemoteMediaOperationsGenerator>(() => new RemoteMediaOperationsGenerator());
            resolver.RegisterLazySingleton<IShareViewModelGenerator>(() => new ShareViewModelGenerator());
            resolver.RegisterLazySingleton<IPlaylistItemInfoLoader>(() => new PlaylistItemInfoLoader());
            resolver.RegisterLazySingleton<IPlaylistPreferences>(() => new PlaylistPreferences());
            resolver.RegisterLazySingleton<IPlaylistItemRemediator>(() => new PlaylistItemRemediator());
            resolver.RegisterLazySingleton<IPlaylistItemAdder>(() => new PlaylistItemAdder());
            resolver.RegisterLazySingleton<IInstallationTracker>(() => new InstallationTracker());
            resolver.RegisterLazySingleton<IConditionalExecutorProvider>(() => new ConditionalExecutorProvider());
            resolver.RegisterLazySingleton<IPubMediaLibraryQueries>(() => new PubMediaLibraryQueries());
            resolver.RegisterLazySingleton<IPlayerViewModelGenerator>(() => new PlayerViewModelGenerator());
            resolver.RegisterLazySingleton<IPlaylistViewModelGenerator>(() => new PlaylistViewModelGenerator());
            resolver.RegisterLazySingleton<IPlaylistSelectorViewModelGenerator>(() => new PlaylistSelectorViewModelGenerator());
            resolver.RegisterLazySingleton<ILibraryItemViewModelGenerator>(() => new LibraryItemViewModelGenerator());
            resolver.RegisterLazySingleton<ILibraryNavigationViewModelGenerator>(() => new LibraryNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<IHomeNavigationViewModelGenerator>(() => new HomeNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<ILanguageSelectorGenerator>(() => new LanguageSelectorGenerator());
            resolver.RegisterLazySingleton<IBibleNavigationViewModelGenerator>(() => new BibleNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<IRootNavigationViewModelGenerator>(() => new RootNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<IPublicationNavigationViewModelGenerator>(() => new PublicationNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<IMediaNavigationViewModelGenerator>(() => new MediaNavigationViewModelGenerator());
            resolver.RegisterLazySingleton<IEventAggregator>(() => new EventAggregator());
            resolver.RegisterLazySingleton<IProjectionPreferences>(() => new ProjectionPreferences());
            return tips;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static Tips Start() => Started.Value;

        /// <summary>
        /// Stands in for the Forms coaching tip presenter: every tip is taken as shown.
        /// </summary>
        internal sealed class Tips : ICoachingTipPresenter
        {
            public List<object> Shown { get; } = new List<object>();

            public Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip) where T : class
            {
                lock (Shown)
                    Shown.Add(coachingTip.PresentationPayload);
                return Task.FromResult(true);
            }
        }
    }
}
