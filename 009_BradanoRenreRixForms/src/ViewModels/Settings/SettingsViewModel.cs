/*
 * Backs the settings screen: labels come from localized resources, toggles write straight through
 * to gatekeeper locks or projection preferences when set, and actions run as Xamarin.Forms
 * commands or ReactiveUI commands. User choices for those commands are gathered through
 * Interactions that the view must handle. Playlist start and end actions flow in from preference
 * observables as display labels, and a chosen label is mapped back to an enum value before it is
 * saved. Storage locations load only when TryLoadingAsync runs after construction. Tapping the
 * version label more than ten times can reveal a developer section for switching catalogs, which
 * may require a Basic-auth login. Dispose releases the subscriptions held in the shared
 * CompositeDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.Forms.Services.Projection;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.UserData;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Pages.Settings;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.Plugins;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.Markup;
using Xamarin.Essentials;
using FilePickerFileType = Xamarin.Essentials.FilePickerFileType;
using FileAccess = Bradano.RenreRix.Core.IO.FileAccess;

namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    /// <summary>
    /// IEnableLogger gives this class Splat's this.Log(), which the error paths below use for
    /// reporting.
    /// </summary>
    public class SettingsViewModel : ReactiveObject, ISettingsViewModel, IAsyncViewModel, IDisposable, IEnableLogger, IGatekeeperClient
    {
        /// <summary>
        /// Display names for catalogs. SetCurrentCatalogDisplay indexes this with no fallback, so
        /// every CatalogType the catalog service can report needs an entry or a
        /// KeyNotFoundException is thrown. The same entries become the options of the Switch
        /// Catalog selector.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogType, string> _catalogTitles = new Dictionary<CatalogType, string>
        {
            [CatalogType.Production] = "Production",
            [CatalogType.Development] = "Development",
            [CatalogType.DevelopmentStable] = "Development Stable",
            [CatalogType.Draft] = "Draft"
        };

        /// <summary>
        /// Turns each EndAction into its localized label. The values form the picker list, and the
        /// preference subscription indexes this, so an EndAction missing here would throw inside
        /// that subscription.
        /// </summary>
        private static readonly Dictionary<EndAction, string> _endActionToString = new Dictionary<EndAction, string>
        {
            [EndAction.Continue] = AppResources.action_playlist_end_continue,
            [EndAction.Stop] = AppResources.action_playlist_end_stop,
            [EndAction.Freeze] = AppResources.action_playlist_end_freeze,
            [EndAction.Repeat] = AppResources.label_repeat
        };

        /// <summary>
        /// Start actions have no reverse dictionary. ChangeStartActionCommand searches this one by
        /// value instead.
        /// </summary>
        private static readonly Dictionary<StartAction, string> _startActionToString = new Dictionary<StartAction, string>
        {
            [StartAction.Play] = AppResources.action_play,
            [StartAction.Pause] = AppResources.action_pause
        };

        /// <summary>
        /// Reverse of _endActionToString, used to turn a picked label back into an EndAction. Both
        /// must hold the same pairs. Indexer initializers overwrite, so two equal localized strings
        /// would leave only the later mapping, with no error.
        /// </summary>
        private static readonly Dictionary<string, EndAction> _stringToEndAction = new Dictionary<string, EndAction>
        {
            [AppResources.action_playlist_end_continue] = EndAction.Continue,
            [AppResources.action_playlist_end_stop] = EndAction.Stop,
            [AppResources.action_playlist_end_freeze] = EndAction.Freeze,
            [AppResources.label_repeat] = EndAction.Repeat
        };

        private readonly ICatalogRemoteApiService _catalogRemoteApiService;
        private readonly ICatalogService _catalogService;
        private readonly ICatalogAuthentication _catalogAuthentication;
        private readonly IDialogService _dialogService;
        private readonly IBackupRestoreService _backupRestoreService;
        private readonly ILibraryInstallationService _libraryInstallationService;
        private readonly ISideloadAggregatorService _sideloadAggregator;
        private readonly IProjectionPreferences _projectionPreferences;
        /// <summary>
        /// Collects the two ReactiveCommands, their preference-writing subscriptions and the
        /// developer-reveal subscription, so that Dispose can release them together.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private bool _createBackupIsRunning;
        private bool _currentlyStoppingAllDownloads;
        private bool _offlineModeEnabled;
        private bool _canDownloadOverCellular;
        private bool _canStreamOverCellular;
        private bool _restoreBackupIsRunning;
        private bool _shouldPlayOnSecondDisplay;
        private bool _shouldShowStorageOptions;
        private bool _shouldShowDeveloperSection;
        private bool _isLoading;
        /// <summary>
        /// Counts taps on the version label. It resets to zero once it passes ten.
        /// </summary>
        private int _numberOfTaps;
        private string _currentCatalogSelected;
        private string _currentStorageLocation;


        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchCatalogCommand { get; }

        /// <summary>
        /// Any service left null (the default) is resolved from ServiceLocator.Current, so the
        /// locator must be configured before construction whenever an argument is omitted.
        /// </summary>
        public SettingsViewModel(
            IPlaylistPreferences playlistPreferences = default,
            IProjectionPreferences projectionPreferences = default,
            ICatalogService catalogService = default,
            ICatalogRemoteApiService catalogRemoteApiService = default,
            ICatalogAuthentication catalogAuthentication = default,
            IDialogService dialogService = default,
            IBackupRestoreService backupRestoreService = default,
            ILibraryInstallationService libraryInstallationService = default,
            ISideloadAggregatorService sideloadAggregator = default)
        {
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _catalogRemoteApiService = catalogRemoteApiService ?? ServiceLocator.Current.GetInstance<ICatalogRemoteApiService>();
            _catalogAuthentication = catalogAuthentication ?? ServiceLocator.Current.GetInstance<ICatalogAuthentication>();
            _dialogService = dialogService ?? ServiceLocator.Current.GetInstance<IDialogService>();
            _backupRestoreService = backupRestoreService ?? ServiceLocator.Current.GetInstance<IBackupRestoreService>();
            _libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();
            _sideloadAggregator = sideloadAggregator ?? ServiceLocator.Current.GetInstance<ISideloadAggregatorService>();
            _projectionPreferences = projectionPreferences ?? ServiceLocator.Current.GetInstance<IProjectionPreferences>();
            _disposables = new CompositeDisposable();

            BackupAndRestoreLabel = AppResources.action_backup_and_restore.ToUpper();
            CreateBackupLabel = AppResources.action_backup_create;

            // The running flag inside CreateBackupAsync, not this command's CanExecute, is what
            // stops overlapping backups.
            CreateBackupCommand = new Command(async () =>
            {
                await CreateBackupAsync();
            });

            RestoreBackupLabel = AppResources.action_restore_a_backup;

            RestoreBackupCommand = new Command(async () =>
            {
                await RestoreBackupAsync();
            });

            StreamingAndDownloadsLabel = AppResources.settings_category_download_uppercase;
            OfflineModeLabel = AppResources.settings_offline_mode;
            SaveDataLabel = AppResources.settings_offline_mode_subtitle;
            StreamOverCellularLabel = AppResources.settings_stream_over_cellular;
            DownloadOverCellularLabel = AppResources.settings_download_over_cellular;
            MayResultInDataChargesLabel = AppResources.settings_download_over_cellular_subtitle;
            StopAllDownloadsLabel = AppResources.settings_stop_all_downloads;
            StopAllDownloadsCommand = new Command(StopAllDownloads);
            DownloadVideosToLabel = AppResources.settings_storage_folder_title_videos;

            VideoDisplayLabel = AppResources.settings_video_display_uppercase;
            PlayOnSecondDisplayLabel = AppResources.settings_play_video_second_display;

            // The parameter is reused rather than stored in a field. It is reached afterward only
            // through the closures below that capture it.
            playlistPreferences = playlistPreferences ?? ServiceLocator.Current.GetInstance<IPlaylistPreferences>();
            PlaylistsLabel = AppResources.settings_category_playlists_uppercase;
            DefaultEndActionLabel = AppResources.settings_default_end_action;
            StartActionLabel = AppResources.settings_start_action;

            // Each value the preference observable emits is turned into its localized label for
            // display.
            playlistPreferences.DefaultEndAction
                               .Subscribe(action => CurrentDefaultEndActionLabel = _endActionToString[action]);

            playlistPreferences.StartAction
                               .Subscribe(action => CurrentStartActionLabel = _startActionToString[action]);

            // The view must register a handler for RequestDefaultEndAction, or Handle throws
            // UnhandledInteractionException. A null or empty answer is treated as a cancel and
            // emits nothing, so no preference is written. Example: picking the Stop label maps to
            // EndAction.Stop, which the subscription below saves.
            ChangeDefaultEndActionCommand = ReactiveCommand.CreateFromObservable(() => RequestDefaultEndAction.Handle(_endActionToString.Values.ToList())
                                                                                    .Where(result => !string.IsNullOrEmpty(result))
                                                                                    .Select(result => _stringToEndAction[result]))
                                                           .DisposeWith(_disposables);

            ChangeDefaultEndActionCommand.Subscribe(action => playlistPreferences.SetDefaultEndAction(action))
                                         .DisposeWith(_disposables);

            // The label is found by scanning the dictionary values. Unlike the end-action mapping,
            // a label that matches nothing yields default(StartAction) instead of throwing.
            ChangeStartActionCommand = ReactiveCommand.CreateFromObservable(() => RequestStartAction.Handle(_startActionToString.Values.ToList())
                                                                                .Where(result => !string.IsNullOrEmpty(result))
                                                                                .Select(result => _startActionToString.FirstOrDefault(entry => entry.Value == result).Key))
                                                      .DisposeWith(_disposables);

            ChangeStartActionCommand.Subscribe(action => playlistPreferences.SetStartAction(action))
                                    .DisposeWith(_disposables);

            // Second-display projection is offered only on UWP and iOS.
            IsProjectionSupported = Device.RuntimePlatform == Device.UWP || Device.RuntimePlatform == Device.iOS;

            // Mirrors the stored projection setting into ShouldPlayOnSecondDisplay. That setter
            // calls SetProjectionEnabled, so each emitted value is also written back to the
            // preferences.
            _projectionPreferences.ProjectionEnabled
                                  .Do(value => ShouldPlayOnSecondDisplay = value)
                                  .Subscribe();

            LegalLabel = AppResources.settings_category_legal_uppercase;
            OpenSourceLicensesLabel = AppResources.settings_open_source_licenses;
            TermsOfUseLabel = AppResources.settings_terms_of_use;
            LicenseAgreementLabel = AppResources.settings_license_agreement;
            PrivacyPolicyLabel = AppResources.settings_privacy_policy;

            OpenSourceLicensesTappedCommand = new Command(OnOpenSourceLicensesTapped);
            TermsOfUseTappedCommand = new Command(OnTermsOfUseTapped);
            LicenseAgreementTappedCommand = new Command(OnLicenseAgreementTapped);
            PrivacyPolicyTappedCommand = new Command(OnPrivacyPolicyTapped);

            // Builds a fresh selector from the current storage locations each time it runs.
            // GetStorageOptions throws NotImplementedException on platforms other than Android and
            // UWP, and that exception surfaces through the command's ThrownExceptions.
            SwitchStorageLocationCommand = ReactiveCommand.CreateFromTask<Unit, ISettingSelectorViewModel>(async _ =>
            {
                var title = AppResources.settings_storage_folder_title_videos;
                var storageLocations = await FileStorage.GetAvailableStorageLocationsAsync(MediaLibrary.Videos);
                return new SettingSelectorViewModel(title, GetStorageOptions(storageLocations).ToArray());
            });

            // Each option captures its own CatalogType and runs TryConnectToCatalogIfAllowedAsync
            // when selected. SettingOptionViewModel only awaits the task, so the bool result is
            // dropped here.
            SwitchCatalogCommand = ReactiveCommand.Create<Unit, ISettingSelectorViewModel>(_ => new SettingSelectorViewModel(
                "Switch Catalog",
                _catalogTitles.Select(entry => new SettingOptionViewModel(entry.Value, () => TryConnectToCatalogIfAllowedAsync(entry.Key))).ToArray()));

            // IAppBundle is always taken from the locator, so it must be registered even when
            // every constructor argument is supplied.
            var appVersion = ServiceLocator.Current.GetInstance<IAppBundle>().GetAppVersion();
            VersionLabel = AppResources.settings_application_version;
            AppVersionLabel = $"{AppResources.settings_application_version} {appVersion}";
            VersionNumberTappedCommand = new Command(OnVersionNumberTapped);

            // The year comes from the local clock when the view model is built.
            CopyrightLabel = $"Copyright © {DateTime.Now.Year} Example Publishing Society";
            Title = AppResources.action_settings;

            // Each stored lock is read back through its property setter. Constructing the view
            // model therefore rewrites the same locks and, for offline mode, also sets the enabled
            // state of AppCenter Analytics and Crashes. The senses differ: offline mode is on when
            // its gate is locked, while the cellular options are on when their gates are unlocked.
            OfflineModeEnabled = this.Gatekeeper().GetIsLocked("offline_mode_gate_locked");
            CanStreamOverCellular = !this.Gatekeeper().GetIsLocked("stream_over_cellular_gate_locked");
            CanDownloadOverCellular = !this.Gatekeeper().GetIsLocked("download_over_cellular_gate_locked");
        }

        /// <summary>
        /// The view supplies login and password through this interaction when a catalog answers 401
        /// with a Basic challenge.
        /// </summary>
        public Interaction<Unit, ILoginDialogResult> AuthorizeCatalogServer { get; } = new Interaction<Unit, ILoginDialogResult>();

        /// <summary>
        /// Reports a failed catalog switch. A handler is required, as with the other interactions.
        /// </summary>
        public Interaction<IAlertDialog, Unit> ShowAlert { get; } = new Interaction<IAlertDialog, Unit>();

        public string DefaultEndActionLabel { get; }

        [Reactive]
        public string CurrentDefaultEndActionLabel { get; private set; }

        public string StartActionLabel { get; }

        [Reactive]
        public string CurrentStartActionLabel { get; private set; }

        /// <summary>
        /// The input is the list of localized end-action labels. The output is the chosen label, or
        /// null or empty to cancel.
        /// </summary>
        public Interaction<List<string>, string> RequestDefaultEndAction { get; } = new Interaction<List<string>, string>();

        public Interaction<List<string>, string> RequestStartAction { get; } = new Interaction<List<string>, string>();

        public ReactiveCommand<Unit, EndAction> ChangeDefaultEndActionCommand { get; }

        public ReactiveCommand<Unit, RenreRix.Forms.Services.Playlists.StartAction> ChangeStartActionCommand { get; }

        public string PlaylistsLabel { get; }

        public string BackupAndRestoreLabel { get; }

        public string CreateBackupLabel { get; }

        public string RestoreBackupLabel { get; }

        public Command CreateBackupCommand { get; }

        public Command RestoreBackupCommand { get; }

        public string StreamingAndDownloadsLabel { get; }

        public string OfflineModeLabel { get; }

        public string SaveDataLabel { get; }

        public string StreamOverCellularLabel { get; }

        public string DownloadOverCellularLabel { get; }

        public string DownloadVideosToLabel { get; }

        public string MayResultInDataChargesLabel { get; }

        public string StopAllDownloadsLabel { get; }

        public string VideoDisplayLabel { get; }

        public string PlayOnSecondDisplayLabel { get; }

        public string LegalLabel { get; }

        public string OpenSourceLicensesLabel { get; }

        public string TermsOfUseLabel { get; }

        public string LicenseAgreementLabel { get; }

        public string PrivacyPolicyLabel { get; }

        public string VersionLabel { get; }

        public string AppVersionLabel { get; }

        public string CopyrightLabel { get; }

        public string Title { get; }

        public bool IsProjectionSupported { get; }

        public string CurrentStorageLocation
        {
            get => _currentStorageLocation;
            set => this.RaiseAndSetIfChanged(ref _currentStorageLocation, value);
        }

        /// <summary>
        /// Passed to FileSavePicker.SaveAsync together with the temporary backup file.
        /// </summary>
        public IViewController CreateBackupView { get; set; }

        public bool ShouldShowStorageOptions
        {
            get => _shouldShowStorageOptions;
            set => this.RaiseAndSetIfChanged(ref _shouldShowStorageOptions, value);
        }

        public bool CreateBackupIsRunning
        {
            get => _createBackupIsRunning;
            set => this.RaiseAndSetIfChanged(ref _createBackupIsRunning, value);
        }

        public bool RestoreBackupIsRunning
        {
            get => _restoreBackupIsRunning;
            set => this.RaiseAndSetIfChanged(ref _restoreBackupIsRunning, value);
        }

        public bool CurrentlyStoppingAllDownloads
        {
            get => _currentlyStoppingAllDownloads;
            set => this.RaiseAndSetIfChanged(ref _currentlyStoppingAllDownloads, value);
        }

        public Command StopAllDownloadsCommand { get; }

        public bool OfflineModeEnabled
        {
            get => _offlineModeEnabled;
            set
            {
                // The lock is written and AppCenter is toggled on every assignment, even when the
                // value is unchanged. Only the PropertyChanged notification is skipped for equal
                // values.
                this.Gatekeeper().SetLock("offline_mode_gate_locked", value);
                // Turning offline mode on disables Analytics and Crashes, and turning it off
                // enables them again. Both tasks run without being awaited, and failures are only
                // logged.
                Observable.Merge(
                              Analytics.SetEnabledAsync(!value).ToObservable(),
                              Crashes.SetEnabledAsync(!value).ToObservable())
                          .Subscribe(
                              _ => { },
                              ex => this.Log().Error("Error toggling enabled state of AppCenter", ex));
                this.RaiseAndSetIfChanged(ref _offlineModeEnabled, value);
            }
        }

        public bool CanStreamOverCellular
        {
            get => _canStreamOverCellular;
            set
            {
                // The gate stores the opposite of the property: allowing streaming unlocks the
                // gate. The same inversion applies to downloading below.
                this.Gatekeeper().SetLock("stream_over_cellular_gate_locked", !value);
                this.RaiseAndSetIfChanged(ref _canStreamOverCellular, value);
            }
        }

        public bool CanDownloadOverCellular
        {
            get => _canDownloadOverCellular;
            set
            {
                this.Gatekeeper().SetLock("download_over_cellular_gate_locked", !value);
                this.RaiseAndSetIfChanged(ref _canDownloadOverCellular, value);
            }
        }

        public bool ShouldPlayOnSecondDisplay
        {
            get => _shouldPlayOnSecondDisplay;
            set
            {
                // The preference is written on every assignment. RaiseAndSetIfChanged notifies
                // only when the value differs.
                _projectionPreferences.SetProjectionEnabled(value);
                this.RaiseAndSetIfChanged(ref _shouldPlayOnSecondDisplay, value);
            }
        }

        public bool ShouldShowDeveloperSection
        {
            get => _shouldShowDeveloperSection;
            set => this.RaiseAndSetIfChanged(ref _shouldShowDeveloperSection, value);
        }

        public string CurrentCatalogSelected
        {
            get => _currentCatalogSelected;
            set => this.RaiseAndSetIfChanged(ref _currentCatalogSelected, value);
        }

        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchStorageLocationCommand { get; }

        public Command OpenSourceLicensesTappedCommand { get; }

        public Command TermsOfUseTappedCommand { get; }

        public Command LicenseAgreementTappedCommand { get; }

        public Command PrivacyPolicyTappedCommand { get; }

        public Command VersionNumberTappedCommand { get; }

        public IViewController CatalogView { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        /// <summary>
        /// Must run before the storage row shows correct data. IsLoading brackets the work for a
        /// busy indicator.
        /// </summary>
        public async Task TryLoadingAsync()
        {
            IsLoading = true;

            // iOS skips storage setup entirely, so ShouldShowStorageOptions stays false and
            // CurrentStorageLocation stays unset there.
            if (Device.RuntimePlatform != Device.iOS)
            {
                await InitializeStorageLocationsAsync();
            }
            IsLoading = false;
        }

        public void Dispose() => _disposables.Dispose();

        /// <summary>
        /// Returns at once if a backup is already running, so repeated taps are ignored. The
        /// service writes a temporary backup, the user saves a copy through the save picker, and
        /// the temporary file is deleted afterward. A null result skips straight to clearing the
        /// flag.
        /// </summary>
        private async Task CreateBackupAsync()
        {
            if (CreateBackupIsRunning)
            {
                return;
            }

            CreateBackupIsRunning = true;

            var tmpFile = await _backupRestoreService.CreateUserDataBackupAsync();

            if (tmpFile != null)
            {
                var file = new FileResult(tmpFile.Path);
                // File type by platform: Android accepts any MIME type, iOS uses a uniform type
                // identifier, and UWP uses a file extension. RestoreBackupAsync repeats the same
                // table for picking.
                var pickerFileType = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>> {
                            { DevicePlatform.Android, new string [] { "*/*" }},
                            { DevicePlatform.iOS, new string[] { "org.example.renrerix" }},
                            { DevicePlatform.UWP, new string[] { ".renrerix" } }});

                await FileSavePicker.SaveAsync(file, pickerFileType, CreateBackupView);

                await tmpFile.DeleteAsync();
            }

            CreateBackupIsRunning = false;
        }

        /// <summary>
        /// Uses the same guard pattern as CreateBackupAsync. The picked file is posted to the
        /// sideload aggregator rather than restored here, so the restore happens wherever that
        /// service handles posted files. Cancelling the picker returns null and only clears the
        /// flag.
        /// </summary>
        private async Task RestoreBackupAsync()
        {
            if (RestoreBackupIsRunning)
            {
                return;
            }

            RestoreBackupIsRunning = true;
            var result = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new string [] { "*/*" }},
                    { DevicePlatform.iOS, new string[] { "org.example.renrerix" }},
                    { DevicePlatform.UWP, new string[] { ".renrerix" } }})
            });
            if (result != null)
            {
                IFile file;
                // On UWP the picked file is reopened by its full path. On other platforms its
                // stream is first copied into the cache folder, which gives an IFile that the
                // aggregator can read.
                if (DeviceInfo.Platform == DevicePlatform.UWP)
                {
                    file = await GetFileResultAsync(result);
                }
                else
                {
                    file = await CopyFileToTempAsync(result);
                }
                
                _sideloadAggregator.Post(new[] { file });
            }
            RestoreBackupIsRunning = false;
        }

        /// <summary>
        /// Sets the busy flag and starts the cancellation without awaiting it. Take(1) ends after
        /// the single result, and both success and error clear the flag. The log prefers
        /// InnerException when one exists.
        /// </summary>
        private void StopAllDownloads()
        {
            CurrentlyStoppingAllDownloads = true;
            Observable.FromAsync(() => _libraryInstallationService.TryCancelAllDownloadsAsync())
                      .Take(1)
                      .Subscribe(
                          _ => CurrentlyStoppingAllDownloads = false,
                          ex =>
                          {
                              CurrentlyStoppingAllDownloads = false;
                              this.Log().Error("Error cancelling all downloads from settings", ex?.InnerException ?? ex);
                          });
        }

        /// <summary>
        /// Storage choices are shown when more than one location exists, or always on UWP. Example:
        /// an Android device with only internal storage returns one folder, so the row is hidden
        /// and the label is cleared.
        /// </summary>
        private async Task InitializeStorageLocationsAsync()
        {
            var storageLocations = new List<IFolder>(await FileStorage.GetAvailableStorageLocationsAsync(MediaLibrary.Videos));
            ShouldShowStorageOptions = storageLocations.Count > 1 || Device.RuntimePlatform == Device.UWP;

            if (!ShouldShowStorageOptions)
            {
                CurrentStorageLocation = string.Empty;
                return;
            }

            var preferredLocation = await FileStorage.GetPreferredStorageLocationAsync(MediaLibrary.Videos);
            var currentStoragePath = preferredLocation.Path;
            var storageOptions = GetStorageOptions(storageLocations);

            // Android matches folder paths and displays the path, while UWP option titles are the
            // paths themselves. If nothing matches, the raw preferred path is shown. After a fresh
            // load Android therefore shows a path, but after a selection it shows that option's
            // label.
            var currentStorageDisplay = Device.RuntimePlatform == Device.Android
                ? storageLocations.FirstOrDefault(folder => folder.Path == currentStoragePath)?.Path
                : storageOptions.FirstOrDefault(option => option.Title == currentStoragePath)?.Title;

            CurrentStorageLocation = currentStorageDisplay ?? currentStoragePath;
        }

        /// <summary>
        /// On Android, index 0 is device storage and the rest are external. A number is appended
        /// only when there are more than two locations. Example: three folders give the device
        /// label, external 1 and external 2, while two folders give the device and external labels.
        /// Each lambda call captures its own index, so each option keeps its own folder.
        /// </summary>
        private IReadOnlyList<ISettingOptionViewModel> GetStorageOptions(IReadOnlyList<IFolder> storageLocations)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    var multipleSDCardEntries = storageLocations.Count > 2;
                    return Enumerable.Range(0, storageLocations.Count).Select(index =>
                    {
                        var label = index == 0
                            ? AppResources.settings_storage_device
                            : multipleSDCardEntries ? $"{AppResources.settings_storage_external} {index}"
                                                    : AppResources.settings_storage_external;

                        return new SettingOptionViewModel(label, () => SetPreferredLocationAsync(storageLocations[index], label));
                    }).ToList();
                case Device.UWP:
                    return storageLocations.Select(folder => new SettingOptionViewModel(folder.Path, () => SetPreferredLocationAsync(folder, folder.Path))).ToList();
                default:
                    throw new NotImplementedException("Storage options are not implemented on this platform.");
            }
        }

        /// <summary>
        /// Saves the choice and then shows the given label. On Android that label is the option
        /// label; on UWP it is the folder path.
        /// </summary>
        private async Task SetPreferredLocationAsync(IFolder folder, string label)
        {
            await FileStorage.SetPreferredStorageLocationAsync(MediaLibrary.Videos, folder);
            CurrentStorageLocation = label;
        }

        private void OnOpenSourceLicensesTapped()
        {
            OpenWebPageAsync(AppResources.settings_open_source_licenses, "Legal/OpenSourceLicenses.html".ToPlatformPath());
        }

        private void OnTermsOfUseTapped()
        {
            OpenWebPageAsync(AppResources.settings_terms_of_use, "Legal/TermsOfUse.html".ToPlatformPath());
        }

        private void OnLicenseAgreementTapped()
        {
            OpenWebPageAsync(AppResources.settings_license_agreement, "Legal/LicenseAgreement.html".ToPlatformPath());
        }

        private void OnPrivacyPolicyTapped()
        {
            OpenWebPageAsync(AppResources.settings_privacy_policy, "Legal/PrivacyPolicy.html".ToPlatformPath());
        }

        /// <summary>
        /// Shows the bundled HTML page in a dialog with a close button. The tap handlers above
        /// ignore the returned task.
        /// </summary>
        private Task OpenWebPageAsync(string title, string source)
        {
            return _dialogService.ShowAsync(new Dialog(new SettingsWebPage
            {
                Title = title,
                BindingContext = new SettingsWebViewModel(source),
            }, AppResources.action_close));
        }

        /// <summary>
        /// Unlocks the developer section. Once it is shown, taps are ignored. The eleventh tap (the
        /// counter exceeds 10) resets the counter and checks whether the test catalog server is
        /// reachable. Only a true result, observed on the main thread, reveals the section.
        /// Example: taps 1 to 10 only count, tap 11 starts the check, and if the check fails
        /// another 11 taps start a new one.
        /// </summary>
        private void OnVersionNumberTapped()
        {
            if (ShouldShowDeveloperSection)
            {
                return;
            }

            if (++_numberOfTaps > 10)
            {
                _numberOfTaps = 0;
                _catalogRemoteApiService.IsTestCatalogServerReachableAsync()
                    .ToObservable()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Where(e => e == true)
                    .Subscribe(e => ShowDeveloperSection()).DisposeWith(_disposables);
            }
        }

        /// <summary>
        /// Switching to Production first clears stored Basic credentials and the Authorization
        /// header, so earlier test-catalog credentials are not sent. On failure the view gets an
        /// alert and false is returned.
        /// </summary>
        private async Task<bool> TryConnectToCatalogIfAllowedAsync(CatalogType catalogType)
        {
            if (catalogType == CatalogType.Production)
            {
                _catalogAuthentication.SetAuthenticationRequired(false, AuthenticationSchemes.None, null);
                HttpClient.DefaultRequestHeaders.Authorization = null;
            }

            if (!await TryConnectToCatalogServerAsync(catalogType))
            {
                await ShowAlert.Handle(AlertDialog.Create()
                                                  .SetTitle("Connection Failed")
                                                  .SetMessage($"Unable to select {catalogType}, the catalog may be unavailable.")
                                                  .SetAcceptButton(AppResources.action_ok));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes the catalog. On a 401 with a Basic challenge it asks for credentials, stores
        /// them, sets the Authorization header and calls itself again. A still-rejected login
        /// therefore prompts again until the user cancels or the server accepts. Any other
        /// challenge, or a cancelled prompt, returns false.
        /// </summary>
        private async Task<bool> TryConnectToCatalogServerAsync(CatalogType catalogType)
        {
            var response = (await _catalogRemoteApiService.GetCatalogServerResponseAsync(catalogType)).Payload;

            // Reached only when the response is not a success and its status is 401; a missing
            // payload is not treated as 401. Any other failure falls through
            // to the catalog switch below.
            if (response?.IsSuccessStatusCode != true && response?.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only the first WWW-Authenticate challenge is used, and its scheme must parse as
                // AuthenticationSchemes.Basic. This Enum.TryParse overload is case-sensitive, so
                // the usual "Basic" spelling matches.
                var authHeaderValue = response.Headers.WwwAuthenticate.FirstOrDefault();
                if (authHeaderValue == null ||
                    !Enum.TryParse(authHeaderValue.Scheme, out AuthenticationSchemes scheme) ||
                    scheme != AuthenticationSchemes.Basic)
                {
                    return false;
                }

                var result = await AuthorizeCatalogServer.Handle(Unit.Default);
                if (!result.Accepted)
                {
                    return false;
                }
                _catalogAuthentication.SetAuthenticationRequired(true, AuthenticationSchemes.Basic, new NetworkCredential(result.Login, result.Password));

                // The header string from the authentication service must parse, or an
                // InvalidDataException ends the attempt. Once set on HttpClient's default headers,
                // it goes out with each later request sent through that client.
                if (!AuthenticationHeaderValue.TryParse(_catalogAuthentication.GetBasicAuthorizationHeaderValue(), out var header))
                {
                    throw new InvalidDataException("Basic authorization header string could not parsed");
                }

                HttpClient.DefaultRequestHeaders.Authorization = header;
                return await TryConnectToCatalogServerAsync(catalogType);
            }

            // The display is read back from CurrentCatalogType rather than taken from catalogType,
            // so it shows the catalog the service actually holds after the switch.
            await _catalogService.TrySwitchCatalogAsync(catalogType);
            SetCurrentCatalogDisplay();
            return true;
        }

        /// <summary>
        /// Fills the catalog name before revealing the section, so the row is already populated
        /// when it appears.
        /// </summary>
        private void ShowDeveloperSection()
        {
            SetCurrentCatalogDisplay();
            ShouldShowDeveloperSection = true;
        }

        private void SetCurrentCatalogDisplay()
        {
            CurrentCatalogSelected = _catalogTitles[_catalogService.CurrentCatalogType];
        }

        /// <summary>
        /// Copies into the cache folder under the picked file's name, replacing any earlier copy
        /// with that name. Both streams are disposed before the new file is returned.
        /// </summary>
        private async Task<IFile> CopyFileToTempAsync(FileResult fileResult)
        {
            var tmpFolder = await FileStorage.GetKnownFolderAsync(KnownFolder.Cache);
            var tmpFile = await tmpFolder.CreateFileAsync(fileResult.FileName, CollisionOption.ReplaceExisting);

            using (var inputStream = await fileResult.OpenReadAsync())
            {
                using (var outputStream = await tmpFile.OpenAsync(FileAccess.Write))
                {
                    await inputStream.CopyToAsync(outputStream);
                }
            }

            return tmpFile;
        }

        /// <summary>
        /// UWP only: reopens the picked file by its full path instead of copying it.
        /// </summary>
        private Task<IFile> GetFileResultAsync(FileResult fileResult)
        {
            return FileStorage.GetFileAsync(fileResult.FullPath);
        }

        /// <summary>
        /// Data for one selection list: a title and the options the view shows under it.
        /// </summary>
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

        /// <summary>
        /// Pairs a display title with the action to run when the option is picked. The
        /// constructor's first argument becomes Title, whether it is a path or a label, and
        /// SelectAsync simply invokes the stored delegate.
        /// </summary>
        private sealed class SettingOptionViewModel : ISettingOptionViewModel
        {
            private readonly Func<Task> _select;

            internal SettingOptionViewModel(string path, Func<Task> select)
            {
                Title = path;
                _select = select;
            }

            public string Title { get; }

            public Task SelectAsync() => _select();
        }
    }
}
