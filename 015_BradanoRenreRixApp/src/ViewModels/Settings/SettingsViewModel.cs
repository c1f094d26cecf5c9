/*
 * Backs the settings screen: it exposes fixed localized labels, reactive state and commands that
 * read and write playlist, projection, catalog, storage and gate-lock preferences. The constructor
 * subscribes to the preference observables and turns their values into displayed strings. Commands
 * either write user choices back to the preferences or return small nested view models (selectors,
 * options, web pages) for the view to present. Interactions let the view supply choices, login
 * credentials, alerts and picked files. The view calls TryLoadingAsync to fill in the storage
 * location on Android and UWP, and calls Dispose to end the subscriptions collected in
 * _disposables.
 */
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
using System.Net;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.App.ViewModels.Settings
{
    public sealed class SettingsViewModel : ReactiveObject, ISettingsViewModel, IGatekeeperClient
    {
        /// <summary>
        /// Supplies both the displayed name of the current catalog and the option labels in
        /// SwitchCatalog; a catalog type missing here makes the CurrentCatalogType subscription
        /// throw KeyNotFoundException.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogType, string> CatalogTitles = new Dictionary<CatalogType, string>
        {
            [CatalogType.Dev] = "Development",
            [CatalogType.DevStable] = "Development Stable",
            [CatalogType.Draft] = "Draft",
            [CatalogType.Production] = "Production",
        };

        /// <summary>
        /// The values, in enumeration order, are the choices shown to the view; every value must
        /// also be a key of StringToEndAction, or choosing it throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<EndAction, string> EndActionToString = new Dictionary<EndAction, string>
        {
            { EndAction.Continue, AppResources.action_playlist_end_continue },
            { EndAction.Stop, AppResources.action_playlist_end_stop },
            { EndAction.Freeze, AppResources.action_playlist_end_freeze },
            { EndAction.Repeat, AppResources.label_repeat }
        };

        /// <summary>
        /// Has no reverse dictionary; ChangeStartAction scans these entries for the chosen label
        /// instead.
        /// </summary>
        private static readonly Dictionary<StartAction, string> StartActionToString = new Dictionary<StartAction, string>
        {
            { StartAction.Play, AppResources.action_play },
            { StartAction.Pause, AppResources.action_pause }
        };

        /// <summary>
        /// Reverse of EndActionToString, keyed by localized text; because the initializer uses the
        /// indexer, two resources with identical text would not throw, and the later entry would
        /// win.
        /// </summary>
        private static readonly Dictionary<string, EndAction> StringToEndAction = new Dictionary<string, EndAction>
        {
            [AppResources.action_playlist_end_continue] = EndAction.Continue,
            [AppResources.action_playlist_end_stop] = EndAction.Stop,
            [AppResources.action_playlist_end_freeze] = EndAction.Freeze,
            [AppResources.label_repeat] = EndAction.Repeat
        };

        private readonly IPlaylistPreferences _playlistPreferences;
        private readonly ICatalogSelector _catalogSelector;
        private readonly IBackupRestoreService _backupRestoreService;
        private readonly ILibraryInstallationService _libraryInstallationService;
        private readonly ISideloadAggregatorService _sideloadAggregator;
        private readonly IProjectionPreferences _projectionPreferences;
        /// <summary>
        /// Chooses the platform branches: projection support, whether storage options exist, and
        /// how a restore file is opened.
        /// </summary>
        private readonly DeviceOs _device;
        private readonly IFileStorage _fileStorage;
        private readonly IPreferences _preferences;
        /// <summary>
        /// Holds the subscriptions and commands registered with DisposeWith, and releases them in
        /// Dispose.
        /// </summary>
        private readonly CompositeDisposable _disposables;

        /// <summary>
        /// Backing fields for properties whose setters also write a gate lock or preference before
        /// raising change notification.
        /// </summary>
        private bool _offlineModeEnabled;
        private bool _canDownloadOverCellular;
        private bool _canStreamOverCellular;
        private bool _shouldPlayOnSecondDisplay;
        /// <summary>
        /// Counts version-number taps while the developer section is hidden; it is reset only when
        /// that section opens.
        /// </summary>
        private int _numberOfTaps;

        /// <summary>
        /// appVersion is used only to build AppVersionLabel; every other argument is kept in a
        /// field for later use.
        /// </summary>
        public SettingsViewModel(
            DeviceOs device,
            string appVersion,
            IPlaylistPreferences playlistPreferences,
            IProjectionPreferences projectionPreferences,
            ICatalogSelector catalogSelector,
            IBackupRestoreService backupRestoreService,
            ILibraryInstallationService libraryInstallationService,
            ISideloadAggregatorService sideloadAggregator,
            IFileStorage fileStorage,
            IPreferences preferences)
        {
            _device = device;
            _playlistPreferences = playlistPreferences;
            _projectionPreferences = projectionPreferences;
            _catalogSelector = catalogSelector;
            _backupRestoreService = backupRestoreService;
            _libraryInstallationService = libraryInstallationService;
            _sideloadAggregator = sideloadAggregator;
            _fileStorage = fileStorage;
            _preferences = preferences;
            _disposables = new CompositeDisposable();

            // Labels are read from AppResources once, here, and exposed as get-only properties, so
            // a later culture change does not update them.
            Title = AppResources.action_settings;
            PlaylistsHeading = AppResources.settings_category_playlists_uppercase;
            DefaultEndActionLabel = AppResources.settings_default_end_action;
            StartActionLabel = AppResources.settings_start_action;
            BackupAndRestoreHeading = AppResources.action_backup_and_restore.ToUpper();
            CreateBackupLabel = AppResources.action_backup_create;
            RestoreBackupLabel = AppResources.action_restore_a_backup;
            StreamingAndDownloadsHeading = AppResources.settings_category_download_uppercase;
            OfflineModeLabel = AppResources.settings_offline_mode;
            OfflineModeDetailText = AppResources.settings_offline_mode_subtitle;
            StreamOverCellularLabel = AppResources.settings_stream_over_cellular;
            DownloadOverCellularLabel = AppResources.settings_download_over_cellular;
            MayResultInDataChargesText = AppResources.settings_download_over_cellular_subtitle;
            StopAllDownloadsButtonLabel = AppResources.settings_stop_all_downloads;
            DownloadVideosToLabel = AppResources.settings_storage_folder_title_videos;
            VideoDisplayHeading = AppResources.settings_video_display_uppercase;
            PlayOnSecondDisplayLabel = AppResources.settings_play_video_second_display;
            LegalHeading = AppResources.settings_category_legal_uppercase;
            OpenSourceLicensesLabel = AppResources.settings_open_source_licenses;
            TermsOfUseLabel = AppResources.settings_terms_of_use;
            LicenseAgreementLabel = AppResources.settings_license_agreement;
            PrivacyPolicyLabel = AppResources.settings_privacy_policy;
            VersionLabel = AppResources.settings_application_version;
            AppVersionLabel = $"{AppResources.settings_application_version} {appVersion}";
            // The year is taken from the clock at construction time.
            CopyrightLabel = $"Copyright © {DateTime.Now.Year} Example Publishing Society";

            // The view must register a handler for each interaction before the code calls Handle;
            // with no handler, ReactiveUI throws UnhandledInteractionException.
            AuthorizeCatalogServer = new Interaction<Unit, ILoginDialogResult>();
            RequestDefaultEndAction = new Interaction<List<string>, string>();
            RequestStartAction = new Interaction<List<string>, string>();
            ShowAlert = new Interaction<IAlertDialog, Unit>();
            BackupFileCreated = new Interaction<string, Unit>();
            SelecteRestoreLocation = new Interaction<Unit, FileResult>();

            // Each emitted value is mapped to its label. An action missing from the map would
            // throw inside this subscription.
            _playlistPreferences.DefaultEndAction
                                .Subscribe(action => CurrentDefaultEndAction = EndActionToString[action])
                                .DisposeWith(_disposables);
            _playlistPreferences.StartAction
                                .Subscribe(action => CurrentStartAction = StartActionToString[action])
                                .DisposeWith(_disposables);

            // A cancelled choice (null or empty) produces no output and leaves the preference as it is.
            ChangeDefaultEndAction = ReactiveCommand.CreateFromObservable(() => RequestDefaultEndAction.Handle(EndActionToString.Values.ToList())
                                                                              .Where(result => !string.IsNullOrEmpty(result))
                                                                              .Select(result => StringToEndAction[result]))
                                                    .DisposeWith(_disposables);
            // Only the preference is written here; CurrentDefaultEndAction changes only when
            // DefaultEndAction emits.
            ChangeDefaultEndAction.Subscribe(action => _playlistPreferences.SetDefaultEndAction(action))
                                  .DisposeWith(_disposables);

            // Finds the key by scanning the values. For example, if the view returns the pause
            // label, First yields StartAction.Pause; a label that matches no entry makes First
            // throw.
            ChangeStartAction = ReactiveCommand.CreateFromObservable(() => RequestStartAction.Handle(StartActionToString.Values.ToList())
                                                                         .Where(result => !string.IsNullOrEmpty(result))
                                                                         .Select(result => StartActionToString.First(entry => entry.Value == result).Key))
                                               .DisposeWith(_disposables);
            // As with the end action, CurrentStartAction follows the StartAction observable rather
            // than being set here.
            ChangeStartAction.Subscribe(action => _playlistPreferences.SetStartAction(action))
                             .DisposeWith(_disposables);

            // Task commands do not start again while an execution is running; the methods also
            // keep their own running flags for the view.
            CreateBackup = ReactiveCommand.CreateFromTask(CreateBackupAsync).DisposeWith(_disposables);
            RestoreBackup = ReactiveCommand.CreateFromTask(RestoreBackupAsync).DisposeWith(_disposables);
            StopAllDownloads = ReactiveCommand.CreateFromTask(StopAllDownloadsAsync).DisposeWith(_disposables);

            // Each execution builds a fresh page model with a title and a relative HTML path;
            // showing it is left to whoever observes the command's output.
            OpenOpenSourceLicenses = ReactiveCommand.Create<Unit, ISettingWebViewViewModel>(_ =>
                new SettingWebViewViewModel(AppResources.settings_open_source_licenses, "Legal/OpenSourceLicenses.html"));
            OpenTermsOfUse = ReactiveCommand.Create<Unit, ISettingWebViewViewModel>(_ =>
                new SettingWebViewViewModel(AppResources.settings_terms_of_use, "Legal/TermsOfUse.html"));
            OpenLicenseAgreement = ReactiveCommand.Create<Unit, ISettingWebViewViewModel>(_ =>
                new SettingWebViewViewModel(AppResources.settings_license_agreement, "Legal/LicenseAgreement.html"));
            OpenPrivacyPolicy = ReactiveCommand.Create<Unit, ISettingWebViewViewModel>(_ =>
                new SettingWebViewViewModel(AppResources.settings_privacy_policy, "Legal/PrivacyPolicy.html"));

            // Each execution counts one tap on the version number; see OnVersionNumberTapped.
            ShowDeveloperSettings = ReactiveCommand.CreateFromTask(OnVersionNumberTapped).DisposeWith(_disposables);

            // One option per CatalogTitles entry. Selecting awaits only the first catalog from
            // SwitchCatalog; an error becomes an empty sequence, and DefaultIfEmpty turns that
            // into null so the await does not throw for an empty sequence.
            SwitchCatalog = ReactiveCommand.Create<Unit, ISettingSelectorViewModel>(_ => new SettingSelectorViewModel(
                "Switch Catalog",
                CatalogTitles.Select(entry => (ISettingOptionViewModel)new SettingOptionViewModel(entry.Value,
                    async () => await _catalogSelector.SwitchCatalog(entry.Key).Take(1)
                                                      .Catch((Exception ex) => Observable.Empty<Bradano.Meps.RenreRix.Catalog.ICatalog>())
                                                      .DefaultIfEmpty())).ToArray()));

            SwitchStorageLocation = ReactiveCommand.CreateFromTask<Unit, ISettingSelectorViewModel>(async _ =>
            {
                // Takes the first emitted list of video locations and builds fresh options on
                // every execution, so the choices reflect the locations available at that moment.
                var storageLocations = new List<IFolder>(await _fileStorage.GetAvailableStorageLocations(FileStorageLibrary.Videos).FirstAsync());
                return new SettingSelectorViewModel(AppResources.settings_storage_folder_title_videos,
                    GetStorageOptions(storageLocations, _preferences).ToArray());
            });

            // Keeps the displayed catalog name in step with the selector.
            _catalogSelector.CurrentCatalogType
                            .Subscribe(type => CurrentCatalogSelected = CatalogTitles[type])
                            .DisposeWith(_disposables);

            // The catalog selector asks for credentials through the view; a declined login leaves
            // the authenticator as it was, so the switch it waits on does not complete.
            _catalogSelector.AuthenticationRequest
                            .SelectMany(authenticator => AuthorizeCatalogServer.Handle(Unit.Default)
                                                                               .Where(result => result?.Accepted == true)
                                                                               .Do(result => authenticator.Authenticate(AuthenticationSchemes.Basic, result.Login, result.Password)))
                            .Subscribe(_ => { }, ex => this.Log().Error("Error authorizing the catalog server", ex))
                            .DisposeWith(_disposables);

            // Each failed catalog type shows an alert whose message uses the enum name, such as
            // DevStable, not the CatalogTitles text. Once an error reaches OnError and is logged,
            // the subscription ends, so later failures show no alert.
            _catalogSelector.ConnectionFailed
                            .SelectMany(type => ShowAlert.Handle(new AlertDialog("Connection Failed",
                                $"Unable to select {type}, the catalog may be unavailable.", AppResources.action_ok)))
                            .Subscribe(_ => { }, ex => this.Log().Error("Error showing the catalog alert", ex))
                            .DisposeWith(_disposables);

            // Only UWP and iOS report support; ShouldPlayOnSecondDisplay is still bound on other
            // platforms.
            IsProjectionSupported = _device == DeviceOs.Uwp || _device == DeviceOs.Ios;
            // The assignment goes through the setter, so every emitted value is also written back
            // with SetProjectionEnabled.
            _projectionPreferences.ProjectionEnabled
                                  .Subscribe(value => ShouldPlayOnSecondDisplay = value)
                                  .DisposeWith(_disposables);

            // These assignments go through the setters, so construction rewrites each gate and
            // toggles AppCenter. The offline gate reads directly, while the cellular gates are
            // inverted: if stream_over_cellular_gate_locked is true, CanStreamOverCellular starts
            // false.
            OfflineModeEnabled = this.Gatekeeper().GetIsLocked("offline_mode_gate_locked");
            CanStreamOverCellular = !this.Gatekeeper().GetIsLocked("stream_over_cellular_gate_locked");
            CanDownloadOverCellular = !this.Gatekeeper().GetIsLocked("download_over_cellular_gate_locked");
        }

        /* ---------------------------------------------------------- */

        [Reactive]
        public string CurrentDefaultEndAction { get; private set; }
        public string DefaultEndActionLabel { get; }
        public string StartActionLabel { get; }
        /// <summary>
        /// ReactiveUI.Fody weaves change notification into [Reactive] auto-properties, so a plain
        /// assignment in this class updates the view.
        /// </summary>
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

        /// <summary>
        /// Holds either the matching option title, the raw preferred path when no option matches,
        /// or an empty string when options are hidden.
        /// </summary>
        [Reactive]
        public string CurrentStorageLocation { get; private set; }

        /// <summary>
        /// Set by UpdateStorageLocationOptionsAsync.
        /// </summary>
        [Reactive]
        public bool ShouldShowStorageOptions { get; private set; }

        /// <summary>
        /// True from the start of CreateBackupAsync until its finally block runs; a second call
        /// returns early while it is set.
        /// </summary>
        [Reactive]
        public bool CreateBackupIsRunning { get; private set; }
        /// <summary>
        /// Same guard pattern as CreateBackupIsRunning, used by RestoreBackupAsync.
        /// </summary>
        [Reactive]
        public bool RestoreBackupIsRunning { get; private set; }

        /// <summary>
        /// Busy flag for StopAllDownloadsAsync; it has no re-entry check.
        /// </summary>
        [Reactive]
        public bool CurrentlyStoppingAllDownloads { get; private set; }

        /// <summary>
        /// Any assignment, even with an unchanged value, rewrites the gate and toggles AppCenter
        /// again; RaiseAndSetIfChanged only skips the notification.
        /// </summary>
        public bool OfflineModeEnabled
        {
            get => _offlineModeEnabled;
            set
            {
                const string offlineModeGateLocked = "offline_mode_gate_locked";

                this.Gatekeeper().SetLock(offlineModeGateLocked, value);

                {
                    // Offline mode turns telemetry off. For example, value true calls
                    // SetEnabledAsync(false) for both analytics and crash reporting.
                    var analyticsTask = Analytics.SetEnabledAsync(!value);
                    var crashesTask = Crashes.SetEnabledAsync(!value);

                    // The tasks are not awaited; merging them lets one subscription log whichever
                    // fails first, and that subscription is not tracked in _disposables.
                    analyticsTask
                        .ToObservable()
                        .Merge(crashesTask.ToObservable())
                        .Subscribe(_ => { }, ex => this.Log().Error("Error toggling enabled state of AppCenter", ex));
                }

                this.RaiseAndSetIfChanged(ref _offlineModeEnabled, value);
            }
        }

        /// <summary>
        /// The gate stores the opposite of the property: allowing streaming unlocks the gate.
        /// </summary>
        public bool CanStreamOverCellular
        {
            get => _canStreamOverCellular;
            set
            {
                const string cellularGateLocked = "stream_over_cellular_gate_locked";

                // For example, value false sets stream_over_cellular_gate_locked to true.
                this.Gatekeeper().SetLock(cellularGateLocked, !value);

                this.RaiseAndSetIfChanged(ref _canStreamOverCellular, value);
            }
        }
        /// <summary>
        /// Same inverted-gate pattern as CanStreamOverCellular, with its own gate name.
        /// </summary>
        public bool CanDownloadOverCellular
        {
            get => _canDownloadOverCellular;
            set
            {
                const string downloadOverCellularGateLocked = "download_over_cellular_gate_locked";

                // For example, value true unlocks download_over_cellular_gate_locked.
                this.Gatekeeper().SetLock(downloadOverCellularGateLocked, !value);

                this.RaiseAndSetIfChanged(ref _canDownloadOverCellular, value);
            }
        }

        /// <summary>
        /// The setter writes the projection preference before notifying, even when the value came
        /// from the ProjectionEnabled subscription.
        /// </summary>
        public bool ShouldPlayOnSecondDisplay
        {
            get => _shouldPlayOnSecondDisplay;
            set
            {
                _projectionPreferences.SetProjectionEnabled(value);
                this.RaiseAndSetIfChanged(ref _shouldPlayOnSecondDisplay, value);
            }
        }

        /* ---------------------------------------------------------- */

        [Reactive]
        public bool IsDeveloperSectionShowing { get; private set; }

        /// <summary>
        /// Title from CatalogTitles for the selector's current catalog type.
        /// </summary>
        [Reactive]
        public string CurrentCatalogSelected { get; private set; }
        public ReactiveCommand<Unit, Unit> CreateBackup { get; }

        /// <summary>
        /// The view receives the temporary backup path and must finish with the file before
        /// completing, because CreateBackupAsync deletes it afterwards.
        /// </summary>
        public Interaction<string, Unit> BackupFileCreated { get; }

        public ReactiveCommand<Unit, Unit> RestoreBackup { get; }

        /// <summary>
        /// The view returns the picked file, or null to cancel the restore.
        /// </summary>
        public Interaction<Unit, FileResult> SelecteRestoreLocation { get; }

        /// <summary>
        /// Cancels every download through the library installation service and logs any error
        /// instead of faulting.
        /// </summary>
        public ReactiveCommand<Unit, Unit> StopAllDownloads { get; }

        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenOpenSourceLicenses { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenTermsOfUse { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenLicenseAgreement { get; }
        public ReactiveCommand<Unit, ISettingWebViewViewModel> OpenPrivacyPolicy { get; }

        public ReactiveCommand<Unit, Unit> ShowDeveloperSettings { get; }

        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchCatalog { get; }

        /// <summary>
        /// Emits the chosen action only after the view returns a non-empty label.
        /// </summary>
        public ReactiveCommand<Unit, EndAction> ChangeDefaultEndAction { get; }

        public ReactiveCommand<Unit, StartAction> ChangeStartAction { get; }

        /// <summary>
        /// Builds options through GetStorageOptions, which throws NotImplementedException on
        /// platforms other than Android and UWP.
        /// </summary>
        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchStorageLocation { get; }

        /// <summary>
        /// A null result, or one that is not Accepted, skips authentication.
        /// </summary>
        public Interaction<Unit, ILoginDialogResult> AuthorizeCatalogServer { get; }

        /// <summary>
        /// The view receives the list of labels and returns the chosen one, or null or empty to
        /// cancel.
        /// </summary>
        public Interaction<List<string>, string> RequestDefaultEndAction { get; }

        public Interaction<List<string>, string> RequestStartAction { get; }

        /// <summary>
        /// Used for the catalog connection-failure alert.
        /// </summary>
        public Interaction<IAlertDialog, Unit> ShowAlert { get; }

        [Reactive]
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Only Android and UWP look up storage locations; on other platforms IsLoading is set and
        /// cleared with nothing in between.
        /// </summary>
        public async Task TryLoadingAsync()
        {
            IsLoading = true;

            if (_device == DeviceOs.Android || _device == DeviceOs.Uwp)
                await UpdateStorageLocationOptionsAsync();

            IsLoading = false;
        }

        /// <summary>
        /// Ends the preference subscriptions and the commands registered in _disposables.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }

        /* ---------------------------------------------------------- */

        private async Task CreateBackupAsync()
        {
            // The running flag guards against a second tap starting a new backup while one is in
            // progress.
            if (CreateBackupIsRunning)
                return;

            // Set before the try so the finally block clears it even if the backup or the view's
            // handler throws.
            CreateBackupIsRunning = true;
            try
            {
                // A null result means no backup was produced, and the view is not asked to save one.
                var tmpFile = await _backupRestoreService.CreateUserDataBackupAsync();
                if (tmpFile != null)
                {
                    // Awaits the view's handler, so the deletion below waits until the view is
                    // done with the file.
                    await BackupFileCreated.Handle(tmpFile.Path);

                    // The temporary backup is deleted once the view has handled it, whether or not
                    // the user saved it.
                    await tmpFile.Delete();
                }
            }
            finally
            {
                // Cleared on every exit path, so the next tap can start a new backup.
                CreateBackupIsRunning = false;
            }
        }

        /// <summary>
        /// Uses the same running-flag guard as CreateBackupAsync.
        /// </summary>
        private async Task RestoreBackupAsync()
        {
            if (RestoreBackupIsRunning)
                return;

            RestoreBackupIsRunning = true;
            try
            {
                var result = await SelecteRestoreLocation.Handle(Unit.Default);
                // Null means the user cancelled the picker, and nothing is restored.
                if (result != null)
                {
                    // On UWP the picked file is opened in place by its full path. Other platforms
                    // copy it into the temporary folder first, since the picked stream may not be
                    // readable later.
                    IFile file = _device == DeviceOs.Uwp
                        ? await _fileStorage.GetFile(result.FullPath)
                        : await CopyFileToTempAsync(result);

                    // The restore is handed to the sideload aggregator, which routes it on.
                    _sideloadAggregator.Post(new List<IFile> { file }, SideloadSource.Application);
                }
            }
            finally
            {
                // Post is called without any await, so the flag clears as soon as the file has
                // been handed over.
                RestoreBackupIsRunning = false;
            }
        }

        /// <summary>
        /// Copies the picked file into the app's temp folder under the same name, replacing any
        /// earlier copy with that name. Both streams are closed by the using blocks before the new
        /// file is returned.
        /// </summary>
        private async Task<IFile> CopyFileToTempAsync(FileResult fileResult)
        {
            var tmpFolder = await _fileStorage.GetFolder(RenviniaFileStorage.TempFolderPath);
            var tmpFile = await tmpFolder.CreateFile(fileResult.FileName, CollisionOption.ReplaceExisting);

            using (var inputStream = await fileResult.OpenReadAsync())
            using (var outputStream = await tmpFile.OpenReadWrite())
            {
                await inputStream.CopyToAsync(outputStream);
            }

            return tmpFile;
        }

        private async Task StopAllDownloadsAsync()
        {
            CurrentlyStoppingAllDownloads = true;
            try
            {
                // The try block covers only this await. The flag is raised before it and cleared
                // in finally.
                await _libraryInstallationService.TryCancelAllDownloadsAsync();
            }
            catch (Exception ex)
            {
                // Logs the inner exception when there is one, which is where a wrapping exception
                // keeps the underlying cause, and falls back to the exception itself.
                this.Log().Error("Error cancelling all downloads from settings", ex?.InnerException ?? ex);
            }
            finally
            {
                // The flag is cleared on both success and error, so the view's busy state always ends.
                CurrentlyStoppingAllDownloads = false;
            }
        }

        /// <summary>
        /// Builds one option per folder, with the folder path as Key.
        /// UpdateStorageLocationOptionsAsync matches that key against the preferred path. Selecting
        /// an option saves the folder as the preferred video location and shows that option's
        /// label.
        /// </summary>
        private IReadOnlyList<ISettingOptionViewModel> GetStorageOptions(IReadOnlyList<IFolder> storageLocations, IPreferences preferences)
        {
            // Captures the preferences argument and updates CurrentStorageLocation only after the
            // save completes.
            async Task ChangeLocation(IFolder folder, string label)
            {
                await _fileStorage.SetPreferredStorageLocation(FileStorageLibrary.Videos, folder, preferences);
                CurrentStorageLocation = label;
            }

            switch (_device)
            {
                case DeviceOs.Android:
                    {
                        // Index 0 is labelled as device storage and the rest as external. With
                        // three locations the labels are device, external 1 and external 2; with
                        // two, the single external entry has no number.
                        bool multipleSdCardEntries = storageLocations.Count > 2;

                        return Enumerable.Range(0, storageLocations.Count).Select(index =>
                        {
                            string label = index == 0
                                ? AppResources.settings_storage_device
                                : multipleSdCardEntries
                                    ? $"{AppResources.settings_storage_external} {index}"
                                    : AppResources.settings_storage_external;

                            // Each closure captures its own index and label, so every option saves
                            // its own folder.
                            return new SettingOptionViewModel(label, () => ChangeLocation(storageLocations[index], label),
                                key: storageLocations[index].Path);
                        }).ToList();
                    }

                // UWP options use the raw folder path as both title and key.
                case DeviceOs.Uwp:
                    return storageLocations.Select(folder =>
                        new SettingOptionViewModel(folder.Path, () => ChangeLocation(folder, folder.Path),
                            key: folder.Path)).ToList();

                // Reached on iOS or any platform other than Android and UWP.
                default:
                    throw new NotImplementedException("Storage options are not implemented on this platform.");
            }
        }

        /// <summary>
        /// Sets ShouldShowStorageOptions and CurrentStorageLocation from the available and the
        /// preferred video locations.
        /// </summary>
        private async Task UpdateStorageLocationOptionsAsync()
        {
            var storageLocations = new List<IFolder>(await _fileStorage
                .GetAvailableStorageLocations(FileStorageLibrary.Videos)
                .FirstAsync());

            // Android with a single location hides the picker; UWP always shows it.
            ShouldShowStorageOptions = storageLocations.Count > 1 || _device == DeviceOs.Uwp;

            if (ShouldShowStorageOptions)
            {
                // Matches the preferred folder's path against option keys. If nothing matches, the
                // raw path is shown instead of a label.
                var currentStorageFolder = await _fileStorage.GetPreferredStorageLocation(FileStorageLibrary.Videos, _preferences).FirstAsync();
                var currentStoragePath = currentStorageFolder.Path;

                CurrentStorageLocation = GetStorageOptions(storageLocations, _preferences)
                    .FirstOrDefault(option => option.Key == currentStoragePath)?.Title ?? currentStoragePath;
            }
            else
            {
                // Hidden options display an empty location.
                CurrentStorageLocation = string.Empty;
            }
        }

        /// <summary>
        /// Taps count only while the section is hidden. From the 25th tap on, each tap checks
        /// whether the test server is reachable; if it is not, the count keeps rising and the next
        /// tap checks again. Nothing in this class hides the section again.
        /// </summary>
        private async Task OnVersionNumberTapped()
        {
            if (!IsDeveloperSectionShowing)
            {
                _numberOfTaps += 1;

                // Developer mode shows once enough taps were given and the test catalog server is reachable.
                if (_numberOfTaps >= 25 && await _catalogSelector.IsTestCatalogServerReachable())
                {
                    // Resetting the count means a later reopening would need 25 taps again.
                    _numberOfTaps = 0;
                    IsDeveloperSectionShowing = true;
                }
            }
        }

        /* ---------------------------------------------------------- */

        private sealed class SettingSelectorViewModel : ISettingSelectorViewModel
        {
            /// <summary>
            /// Stores the params array as Options as given.
            /// </summary>
            internal SettingSelectorViewModel(string title, params ISettingOptionViewModel[] options)
            {
                Title = title;
                Options = options;
            }

            public string Title { get; }

            public IReadOnlyList<ISettingOptionViewModel> Options { get; }
        }

        /// <summary>
        /// Pairs a title with an action run on each SelectAsync. Key is null for catalog options
        /// and holds the folder path for storage options.
        /// </summary>
        private sealed class SettingOptionViewModel : ISettingOptionViewModel
        {
            private readonly Func<Task> _select;

            internal SettingOptionViewModel(string label, Func<Task> select, string key = null)
            {
                Title = label;

                _select = select;
                Key = key;
            }

            public string Title { get; }
            public string Key { get; }

            public Task SelectAsync() =>
                _select();
        }

        /// <summary>
        /// Has only an accept button, whose text is supplied by the caller.
        /// </summary>
        private sealed class AlertDialog : IAlertDialog
        {
            internal AlertDialog(string title, string message, string acceptText)
            {
                Title = title;
                Message = message;
                AcceptButton = new DialogButton(acceptText);
            }

            public string Title { get; }
            public string Message { get; }
            public IDialogButton AcceptButton { get; }
        }

        /// <summary>
        /// Every button created here reports the Primary action.
        /// </summary>
        private sealed class DialogButton : IDialogButton
        {
            internal DialogButton(string text) => Text = text;

            public string Text { get; }
            public DialogButtonAction Action => DialogButtonAction.Primary;
        }

        /// <summary>
        /// Holds only the title and a path relative to the app's bundled legal pages.
        /// </summary>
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
