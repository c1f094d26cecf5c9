using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Services.Projection;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.IO;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.ViewModels.Settings
{
    public sealed class SettingsViewModel : ReactiveObject, ISettingsViewModel, IGatekeeperClient
    {
        /// <summary>
        /// Display names for the catalog choices in the developer section. These are not localized.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogType, string> CatalogTitles = new Dictionary<CatalogType, string>
        {
            [CatalogType.Dev] = "Development",
            [CatalogType.DevStable] = "Development Stable",
            [CatalogType.Draft] = "Draft",
            [CatalogType.Production] = "Production",
        };

        /// <summary>
        /// Labels come from localized resources read once, when the type is initialised.
        /// </summary>
        private static readonly Dictionary<EndAction, string> EndActionToString = new Dictionary<EndAction, string>
        {
            { EndAction.Continue, AppResources.action_playlist_end_continue },
            { EndAction.Stop, AppResources.action_playlist_end_stop },
            { EndAction.Freeze, AppResources.action_playlist_end_freeze },
            { EndAction.Repeat, AppResources.label_repeat }
        };

        private static readonly Dictionary<StartAction, string> StartActionToString = new Dictionary<StartAction, string>
        {
            { StartAction.Play, AppResources.action_play },
            { StartAction.Pause, AppResources.action_pause }
        };

        /// <summary>
        /// This reverse map must hold exactly the same strings as EndActionToString. If any
        /// resource strings are equal, the dictionary initialiser silently lets the later entry
        /// win.
        /// </summary>
        private static readonly Dictionary<string, EndAction> StringToEndAction = new Dictionary<string, EndAction>
        {
            [AppResources.action_playlist_end_continue] = EndAction.Continue,
            [AppResources.action_playlist_end_stop] = EndAction.Stop,
            [AppResources.action_playlist_end_freeze] = EndAction.Freeze,
            [AppResources.label_repeat] = EndAction.Repeat
        };

        private readonly ICatalogSelector _catalogSelector;
        private readonly IBackupRestoreService _backupRestoreService;
        private readonly ILibraryInstallationService _libraryInstallationService;
        private readonly ISideloadAggregatorService _sideloadAggregator;
        private readonly IProjectionPreferences _projectionPreferences;
        private readonly DeviceOs _device;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        private readonly CompositeDisposable _disposables;

        private bool _offlineModeEnabled;
        private bool _canDownloadOverCellular;
        private bool _canStreamOverCellular;
        private bool _shouldPlayOnSecondDisplay;
        private int _numberOfTaps;

        /* ---------------------------------------------------------- */

        [Reactive]
        public string CurrentDefaultEndAction { get; private set; }
        public string DefaultEndActionLabel { get; }
        public string StartActionLabel { get; }
        [Reactive]
        public string CurrentStartAction { get; private set; }
        public string PlaylistsHeading { get; }
        public string BackupAndRestoreHeading { get; }
        public string CreateBackupLabel { get; }
        public string RestoreBackupLabel { get; }
        public string StreamingAndDownloadsHeading { get; }
        public string OfflineModeLabel { get; }
        public string OfflineModeDetailText { get; }
        public string StreamOverCellularLabel { get; }
        public string DownloadOverCellularLabel { get; }
        public string DownloadVideosToLabel { get; }
        public string MayResultInDataChargesText { get; }
        public string StopAllDownloadsButtonLabel { get; }
        public string VideoDisplayHeading { get; }
        public string PlayOnSecondDisplayLabel { get; }
        public string LegalHeading { get; }
        public string OpenSourceLicensesLabel { get; }
        public string TermsOfUseLabel { get; }
        public string LicenseAgreementLabel { get; }
        public string PrivacyPolicyLabel { get; }
        public string VersionLabel { get; }
        public string AppVersionLabel { get; }
        public string CopyrightLabel { get; }
        public string Title { get; }

        /* ---------------------------------------------------------- */

        public bool IsProjectionSupported { get; }

        [Reactive]
        public string CurrentStorageLocation { get; private set; }

        [Reactive]
        public bool ShouldShowStorageOptions { get; private set; }

        [Reactive]
        public bool CreateBackupIsRunning { get; private set; }
        [Reactive]
        public bool RestoreBackupIsRunning { get; private set; }

        [Reactive]
        public bool CurrentlyStoppingAllDownloads { get; private set; }

        public bool OfflineModeEnabled
        {
            get => _offlineModeEnabled;
            set
            {
                const string offlineModeGateLocked = "offline_mode_gate_locked";

                // Offline mode locks its gate when the value is true. The two cellular gates below
                // lock when their value is false, so the two kinds of gate use opposite senses.
                this.Gatekeeper().SetLock(offlineModeGateLocked, value);

                {
                    // App Center analytics and crash reporting are turned off while offline mode
                    // is on. The tasks are not awaited, so the setter returns before they finish.
                    // Failures are only logged and do not revert the toggle.
                    var analyticsTask = Analytics.SetEnabledAsync(!value);
                    var crashesTask = Crashes.SetEnabledAsync(!value);

                    analyticsTask
                        .ToObservable()
                        .Merge(crashesTask.ToObservable())
                        .Subscribe(_ => { }, ex => this.Log().Error("Error toggling enabled state of AppCenter", ex));
                }

                // The gate and App Center calls run on every assignment, even when the value does
                // not change. Only the change notification depends on the value actually changing.
                this.RaiseAndSetIfChanged(ref _offlineModeEnabled, value);
            }
        }

        public bool CanStreamOverCellular
        {
            get => _canStreamOverCellular;
            set
            {
                const string cellularGateLocked = "stream_over_cellular_gate_locked";

                // Turning streaming over cellular off locks this gate. Turning it on releases the
                // gate.
                this.Gatekeeper().SetLock(cellularGateLocked, !value);

                this.RaiseAndSetIfChanged(ref _canStreamOverCellular, value);
            }
        }
        public bool CanDownloadOverCellular
        {
            get => _canDownloadOverCellular;
            set
            {
                const string downloadOverCellularGateLocked = "download_over_cellular_gate_locked";

                // Same inverted sense as the streaming gate: false locks it.
                this.Gatekeeper().SetLock(downloadOverCellularGateLocked, !value);

                this.RaiseAndSetIfChanged(ref _canDownloadOverCellular, value);
            }
        }

        public bool ShouldPlayOnSecondDisplay
        {
            get => _shouldPlayOnSecondDisplay;
            set
            {
                // The projection preference is written on every assignment, before the change
                // notification is raised.
                _projectionPreferences.SetProjectionEnabled(value);
                this.RaiseAndSetIfChanged(ref _shouldPlayOnSecondDisplay, value);
            }
        }

        /* ---------------------------------------------------------- */

        [Reactive]
        public bool IsDeveloperSectionShowing { get; private set; }

        [Reactive]
        public string CurrentCatalogSelected { get; private set; }
        public ReactiveCommand<Unit, Unit> CreateBackup { get; }

        public Interaction<string, Unit> BackupFileCreated { get; }

        public ReactiveCommand<Unit, Unit> RestoreBackup { get; }

        public Interaction<Unit, FileResult> SelecteRestoreLocation { get; }

        public ReactiveCommand<Unit, Unit> StopAllDownloads { get; }

        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenOpenSourceLicenses { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenTermsOfUse { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenLicenseAgreement { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenPrivacyPolicy { get; }

        public ReactiveCommand<Unit, Unit> ShowDeveloperSettings { get; }

        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchCatalog { get; }

        public ReactiveCommand<Unit, EndAction> ChangeDefaultEndAction { get; }

        public ReactiveCommand<Unit, StartAction> ChangeStartAction { get; }

        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchStorageLocation { get; }

        public Interaction<Unit, ILoginDialogResult> AuthorizeCatalogServer { get; }

        public Interaction<List<string>, string> RequestDefaultEndAction { get; }

        public Interaction<List<string>, string> RequestStartAction { get; }

        public Interaction<IAlertDialog, Unit> ShowAlert { get; }

        [Reactive]
        public bool IsLoading { get; private set; }

        public async Task TryLoadingAsync()
        {
            // If loading throws, IsLoading stays true, because it is reset only on the normal
            // path.
            IsLoading = true;

            // Other platforms skip storage loading entirely, since GetStorageOptions throws for
            // them.
            if (_device == DeviceOs.Android || _device == DeviceOs.Uwp)
                await UpdateStorageLocationOptionsAsync();

            IsLoading = false;
        }

        public void Dispose()
        {
            // Disposing releases every subscription added to the composite. Once disposed, the
            // composite disposes anything added to it later right away.
            _disposables.Dispose();
        }

        /* ---------------------------------------------------------- */

        private IReadOnlyList<ISettingOptionViewModel> GetStorageOptions(IReadOnlyList<IFolder> storageLocations, IPreferences preferences)
        {
            async Task ChangeLocation(IFolder folder, string label)
            {
                // The label is updated only after the preference has been saved. If saving throws,
                // the label shown stays unchanged.
                await _fileStorage.SetPreferredStorageLocation(FileStorageLibrary.Videos, folder, preferences);
                CurrentStorageLocation = label;
            }

            switch (_device)
            {
                case DeviceOs.Android:
                    {
                        // On Android, index 0 is always labelled as device storage and every later
                        // entry as external. External entries are numbered only when there is more
                        // than one of them. For example, 3 locations give "device", "external 1"
                        // and "external 2", while 2 locations give "device" and "external".
                        bool multipleSdCardEntries = storageLocations.Count > 2;

                        return Enumerable.Range(0, storageLocations.Count).Select(index =>
                        {
                            string label = index == 0
                                ? AppResources.settings_storage_device
                                : multipleSdCardEntries
                                    ? $"{AppResources.settings_storage_external} {index}"
                                    : AppResources.settings_storage_external;

                            // Each option's key is the folder path.
                            // UpdateStorageLocationOptionsAsync matches the current preferred
                            // folder against these keys.
                            return new SettingOptionViewModel(label, () => ChangeLocation(storageLocations[index], label),
                                key: storageLocations[index].Path);
                        }).ToList();
                    }

                case DeviceOs.Uwp:
                    // On UWP the folder path serves as both label and key.
                    return storageLocations.Select(folder =>
                        new SettingOptionViewModel(folder.Path, () => ChangeLocation(folder, folder.Path),
                            key: folder.Path)).ToList();

                default:
                    // Only Android and UWP are handled here, which is why TryLoadingAsync calls
                    // storage loading only on those two platforms.
                    throw new NotImplementedException("Storage options are not implemented on this platform.");
            }
        }

        private async Task UpdateStorageLocationOptionsAsync()
        {
            // Only the first emission of the locations sequence is used. Later changes are not
            // picked up until this method runs again.
            var storageLocations = new List<IFolder>(await _fileStorage
                .GetAvailableStorageLocations(FileStorageLibrary.Videos)
                .FirstAsync());

            // UWP always shows the storage choice, even with a single location. Android shows it
            // only when there are at least two locations.
            ShouldShowStorageOptions = storageLocations.Count > 1 || _device == DeviceOs.Uwp;

            if (ShouldShowStorageOptions)
            {
                var currentStorageFolder = await _fileStorage.GetPreferredStorageLocation(FileStorageLibrary.Videos, _preferences).FirstAsync();
                var currentStoragePath = currentStorageFolder.Path;

                // If no option's key equals the preferred path, the raw path is shown instead of a
                // friendly label.
                CurrentStorageLocation = GetStorageOptions(storageLocations, _preferences)
                    .FirstOrDefault(option => option.Key == currentStoragePath)?.Title ?? currentStoragePath;
            }
            else
            {
                // An empty label is kept while the storage options are hidden.
                CurrentStorageLocation = string.Empty;
            }
        }

        private async Task OnVersionNumberTapped()
        {
            // Once the developer section is shown, nothing here hides it again.
            if (!IsDeveloperSectionShowing)
            {
                // Taps are counted only while the developer section is hidden.
                _numberOfTaps += 1;

                // Developer mode shows once enough taps were given and the test catalog server is reachable.
                if (_numberOfTaps >= 25 && await _catalogSelector.IsTestCatalogServerReachable())
                {
                    // The counter resets only on success. While the test server is unreachable,
                    // the count keeps growing past 25, so every further tap checks reachability
                    // again.
                    _numberOfTaps = 0;
                    IsDeveloperSectionShowing = true;
                }
            }
        }

        /* ---------------------------------------------------------- */

        private sealed class SettingSelectorViewModel : ISettingSelectorViewModel
        {
            internal SettingSelectorViewModel(string title, params ISettingOptionViewModel[] options)
            {
                Title = title;
                Options = options;
            }

            public string Title { get; }

            public IReadOnlyList<ISettingOptionViewModel> Options { get; }
        }

        private sealed class SettingOptionViewModel : ISettingOptionViewModel
        {
            private readonly Func<Task> _select;

            /// <summary>
            /// Key defaults to null, so options created without a key never match a storage path.
            /// </summary>
            internal SettingOptionViewModel(string label, Func<Task> select, string key = null)
            {
                Title = label;

                _select = select;
                Key = key;
            }

            public string Title { get; }
            public string Key { get; }

            /// <summary>
            /// Each call runs the selection action again; nothing guards against repeated
            /// selection.
            /// </summary>
            public Task SelectAsync() =>
                _select();
        }

        private sealed class SettingWebViewViewModel : ISettingWebViewViewModel
        {
            public SettingWebViewViewModel(string title, string relativeHtmlPath)
            {
                Title = title;
                RelativeHtmlPath = relativeHtmlPath;
            }

            public string Title { get; }
            public string RelativeHtmlPath { get; }
        }
    }
}
