/*
 * Declares the settings screen contract, plus small contracts for the option pickers and web-view
 * pages it opens. Labels and headings are read-only display strings, and four bool settings have
 * setters for two-way binding. Commands carry the user's actions. Interactions let the view model
 * ask the view for input: for example, RequestDefaultEndAction sends a list of strings and expects
 * one string back.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Essentials;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.App.ViewModels.Settings
{
    /// <summary>
    /// No explicit values are set, so Android is 0, Uwp 1, Ios 2 and MacOs 3.
    /// </summary>
    public enum DeviceOs
    {
        Android,
        Uwp,
        Ios,
        MacOs
    }

    public interface ISettingsViewModel : IAsyncViewModel
    {
        string DefaultEndActionLabel { get; }
        string CurrentDefaultEndAction { get; }
        string StartActionLabel { get; }
        string CurrentStartAction { get; }
        string PlaylistsHeading { get; }
        string BackupAndRestoreHeading { get; }
        string CreateBackupLabel { get; }
        string RestoreBackupLabel { get; }
        string StreamingAndDownloadsHeading { get; }
        string OfflineModeLabel { get; }
        string OfflineModeDetailText { get; }
        string StreamOverCellularLabel { get; }
        string DownloadOverCellularLabel { get; }
        string DownloadVideosToLabel { get; }
        string MayResultInDataChargesText { get; }
        string StopAllDownloadsButtonLabel { get; }
        string VideoDisplayHeading { get; }
        string PlayOnSecondDisplayLabel { get; }
        string LegalHeading { get; }
        string OpenSourceLicensesLabel { get; }
        string TermsOfUseLabel { get; }
        string LicenseAgreementLabel { get; }
        string PrivacyPolicyLabel { get; }
        string VersionLabel { get; }
        string AppVersionLabel { get; }
        string CopyrightLabel { get; }
        string Title { get; }
        bool IsProjectionSupported { get; }
        string CurrentStorageLocation { get; }
        bool ShouldShowStorageOptions { get; }
        /// <summary>
        /// These flags report whether the backup, restore and stop-all-downloads work is in
        /// progress, so a view can reflect that state.
        /// </summary>
        bool CreateBackupIsRunning { get; }
        bool RestoreBackupIsRunning { get; }
        bool CurrentlyStoppingAllDownloads { get; }
        /// <summary>
        /// Only these four settings have setters; every other property in this interface is
        /// read-only.
        /// </summary>
        bool OfflineModeEnabled { get; set; }
        bool CanStreamOverCellular { get; set; }
        bool CanDownloadOverCellular { get; set; }
        bool ShouldPlayOnSecondDisplay { get; set; }
        bool IsDeveloperSectionShowing { get; }
        string CurrentCatalogSelected { get; }

        ReactiveCommand<Unit, Unit> CreateBackup { get; }
        /// <summary>
        /// Its input is a string and its output is Unit, so the handler only signals completion and
        /// returns no data.
        /// </summary>
        Interaction<string, Unit> BackupFileCreated { get; }
        ReactiveCommand<Unit, Unit> RestoreBackup { get; }
        /// <summary>
        /// Asks the view to choose a file; the handler answers with a Xamarin.Essentials
        /// FileResult.
        /// </summary>
        Interaction<Unit, FileResult> SelecteRestoreLocation { get; }
        ReactiveCommand<Unit, Unit> StopAllDownloads { get; }
        /// <summary>
        /// Each of these four commands produces an ISettingWebViewViewModel, which carries a title
        /// and a relative HTML path for a web view.
        /// </summary>
        ReactiveCommand<Unit, ISettingWebViewViewModel> OpenOpenSourceLicenses { get; }
        ReactiveCommand<Unit, ISettingWebViewViewModel> OpenTermsOfUse { get; }
        ReactiveCommand<Unit, ISettingWebViewViewModel> OpenLicenseAgreement { get; }
        ReactiveCommand<Unit, ISettingWebViewViewModel> OpenPrivacyPolicy { get; }
        ReactiveCommand<Unit, Unit> ShowDeveloperSettings { get; }
        /// <summary>
        /// SwitchCatalog and SwitchStorageLocation both produce an ISettingSelectorViewModel, whose
        /// options are applied through ISettingOptionViewModel.SelectAsync.
        /// </summary>
        ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchCatalog { get; }

        /// <summary>
        /// Both interactions send the view a list of string choices and expect a single string
        /// back.
        /// </summary>
        Interaction<List<string>, string> RequestDefaultEndAction { get; }
        Interaction<List<string>, string> RequestStartAction { get; }
        Interaction<IAlertDialog, Unit> ShowAlert { get; }
        /// <summary>
        /// The handler supplies an ILoginDialogResult as the outcome of the authorization prompt.
        /// </summary>
        Interaction<Unit, ILoginDialogResult> AuthorizeCatalogServer { get; }

        /// <summary>
        /// Unlike the Unit commands above, these two emit the resulting EndAction or StartAction
        /// value to their subscribers.
        /// </summary>
        ReactiveCommand<Unit, EndAction> ChangeDefaultEndAction { get; }
        ReactiveCommand<Unit, StartAction> ChangeStartAction { get; }
        ReactiveCommand<Unit, ISettingSelectorViewModel> SwitchStorageLocation { get; }
    }

    public interface ISettingOptionViewModel
    {
        string Title { get; }
        string Key { get; }
        /// <summary>
        /// Returns a Task, so applying the chosen option can complete asynchronously.
        /// </summary>
        Task SelectAsync();
    }

    public interface ISettingWebViewViewModel
    {
        string Title { get; }
        /// <summary>
        /// The path is relative rather than a full address.
        /// </summary>
        string RelativeHtmlPath { get; }
    }

    public interface ISettingSelectorViewModel
    {
        string Title { get; }
        IReadOnlyList<ISettingOptionViewModel> Options { get; }
    }
}
