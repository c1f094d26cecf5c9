/*
 * The settings screen contract: label text, state flags the view binds to, Xamarin.Forms commands
 * for plain taps, and ReactiveUI interactions and commands for choices that need the view's help.
 * RequestDefaultEndAction and RequestStartAction are Interactions that hand the view a list of
 * strings and take back one string, while ChangeDefaultEndActionCommand and
 * ChangeStartActionCommand produce an EndAction or a StartAction. SwitchCatalogCommand and
 * SwitchStorageLocationCommand each produce an ISettingSelectorViewModel for the view to present.
 * The interface extends IAsyncViewModel, so it shares that contract's loading behaviour.
 */
using ReactiveUI;
using System.Collections.Generic;
using System.Reactive;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using StartAction = Bradano.RenreRix.Forms.Services.Playlists.StartAction;

namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    public interface ISettingsViewModel
        : IAsyncViewModel
    {
        public string DefaultEndActionLabel { get; }
        public string CurrentDefaultEndActionLabel { get; }
        public string StartActionLabel { get; }
        public string CurrentStartActionLabel { get; }
        public string PlaylistsLabel { get; }
        public string BackupAndRestoreLabel { get; }
        public string CreateBackupLabel { get; }
        public string RestoreBackupLabel { get; }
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
        /// <summary>
        /// Read-only, unlike the flags below, which have setters so a binding or caller can write
        /// them back.
        /// </summary>
        public bool IsProjectionSupported { get; }
        public string CurrentStorageLocation { get; set; }
        public bool ShouldShowStorageOptions { get; set; }
        public bool CreateBackupIsRunning { get; set; }
        public bool RestoreBackupIsRunning { get; set; }
        public bool CurrentlyStoppingAllDownloads { get; set; }
        public bool OfflineModeEnabled { get; set; }
        public bool CanStreamOverCellular { get; set; }
        public bool CanDownloadOverCellular { get; set; }
        public bool ShouldPlayOnSecondDisplay { get; set; }
        public bool ShouldShowDeveloperSection { get; set; }
        public string CurrentCatalogSelected { get; set; }
        /// <summary>
        /// These are Xamarin.Forms Commands with no result; the ReactiveCommands at the end instead
        /// return a value to whoever subscribes.
        /// </summary>
        public Command CreateBackupCommand { get; }
        public Command RestoreBackupCommand { get; }
        public Command StopAllDownloadsCommand { get; }
        public Command OpenSourceLicensesTappedCommand { get; }
        public Command TermsOfUseTappedCommand { get; }
        public Command LicenseAgreementTappedCommand { get; }
        public Command PrivacyPolicyTappedCommand { get; }
        public Command VersionNumberTappedCommand { get; }
        /// <summary>
        /// Settable view controller references, so the view model holds whatever controller is
        /// assigned here.
        /// </summary>
        public IViewController CreateBackupView { get; set; }
        public IViewController CatalogView { get; set; }
        public Interaction<List<string>, string> RequestDefaultEndAction { get; }
        public Interaction<List<string>, string> RequestStartAction { get; }
        /// <summary>
        /// The output type is Unit, so a handler only signals that the alert is done and returns no
        /// answer.
        /// </summary>
        public Interaction<IAlertDialog, Unit> ShowAlert { get; }
        /// <summary>
        /// Takes no input and returns an ILoginDialogResult, which the handler must supply for the
        /// interaction to complete.
        /// </summary>
        public Interaction<Unit, ILoginDialogResult> AuthorizeCatalogServer { get; }
        public ReactiveCommand<Unit, EndAction> ChangeDefaultEndActionCommand { get; }
        public ReactiveCommand<Unit, StartAction> ChangeStartActionCommand { get; }
        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchCatalogCommand { get; }
        public ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchStorageLocationCommand { get; }
    }
}
