/*
 * Defines which triggers may move a library item between remote, in-progress and installed states,
 * using a Stateless state machine. The constructor sets up every transition once, and callers then
 * fire triggers against the current state. Stateless rejects any trigger that a state neither
 * permits nor ignores. The update flows mirror the plain ones, but Cancel in an update flow
 * returns to LocalUpdatable instead of Remote.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    using Stateless;

    public sealed class LibraryItemViewModelStateMachine : StateMachine<LibraryItemLogicalState, LibraryItemStateTrigger>
    {
        /// <summary>
        /// Queued firing makes a trigger fired during a transition wait until the current
        /// transition finishes, instead of running nested inside it.
        /// </summary>
        internal LibraryItemViewModelStateMachine(LibraryItemLogicalState initialState)
            : base(initialState, FiringMode.Queued)
        {
            // From Remote, ReportInstallation goes straight to Local without passing through
            // Installing.
            this.Configure(LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.PickFile, LibraryItemLogicalState.PickingFile)
                .Permit(LibraryItemStateTrigger.ScanDisk, LibraryItemLogicalState.ScanningDisk)
                .Permit(LibraryItemStateTrigger.Download, LibraryItemLogicalState.Downloading)
                .Permit(LibraryItemStateTrigger.Install, LibraryItemLogicalState.Installing)
                .Permit(LibraryItemStateTrigger.Ping, LibraryItemLogicalState.Pinging)
                .Permit(LibraryItemStateTrigger.ReportInstallation, LibraryItemLogicalState.Local);
            
            // A disk scan can end in Install, in a direct ReportInstallation, or back in Remote on
            // Cancel or ReportFailure.
            this.Configure(LibraryItemLogicalState.ScanningDisk)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.Install, LibraryItemLogicalState.Installing)
                .Permit(LibraryItemStateTrigger.ReportInstallation, LibraryItemLogicalState.Local);
            
            this.Configure(LibraryItemLogicalState.PickingFile)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.Install, LibraryItemLogicalState.Installing)
                .Permit(LibraryItemStateTrigger.ReportInstallation, LibraryItemLogicalState.Local)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote);

            // A repeated Ping while pinging is ignored, so it neither throws nor re-enters the
            // state. A ping can also hand off to picking a file.
            this.Configure(LibraryItemLogicalState.Pinging)
                .Permit(LibraryItemStateTrigger.Download, LibraryItemLogicalState.Downloading)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.PickFile, LibraryItemLogicalState.PickingFile)
                .Ignore(LibraryItemStateTrigger.Ping);

            // Cancel returns to LocalUpdatable, but ReportFailure drops the item to Remote, which
            // differs from the update-install failure path.
            this.Configure(LibraryItemLogicalState.PingingUpdate)
                .Permit(LibraryItemStateTrigger.Download, LibraryItemLogicalState.DownloadingUpdate)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.LocalUpdatable)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Ignore(LibraryItemStateTrigger.Ping);

            // A second Download during a download is ignored rather than rejected.
            this.Configure(LibraryItemLogicalState.Downloading)
                .Permit(LibraryItemStateTrigger.Install, LibraryItemLogicalState.Installing)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Ignore(LibraryItemStateTrigger.Download);

            this.Configure(LibraryItemLogicalState.DownloadingUpdate)
                .Permit(LibraryItemStateTrigger.Install, LibraryItemLogicalState.InstallingUpdate)
                .Permit(LibraryItemStateTrigger.Cancel, LibraryItemLogicalState.LocalUpdatable)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Ignore(LibraryItemStateTrigger.Download);

            // No Cancel is configured here, so firing Cancel while installing is rejected. Only an
            // outcome report leaves this state.
            this.Configure(LibraryItemLogicalState.Installing)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Remote)
                .Permit(LibraryItemStateTrigger.ReportInstallation, LibraryItemLogicalState.Local);

            // A failed update install returns to LocalUpdatable, which keeps the item installed
            // and updatable.
            this.Configure(LibraryItemLogicalState.InstallingUpdate)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.LocalUpdatable)
                .Permit(LibraryItemStateTrigger.ReportInstallation, LibraryItemLogicalState.Local);

            // Navigate re-enters Local, so its exit and entry actions run again. Local has no Ping
            // transition, so only LocalUpdatable can start an update check.
            this.Configure(LibraryItemLogicalState.Local)
                .PermitReentry(LibraryItemStateTrigger.Navigate)
                .Permit(LibraryItemStateTrigger.Uninstall, LibraryItemLogicalState.Uninstalling);

            this.Configure(LibraryItemLogicalState.LocalUpdatable)
                .Permit(LibraryItemStateTrigger.Ping, LibraryItemLogicalState.PingingUpdate)
                .PermitReentry(LibraryItemStateTrigger.Navigate)
                .Permit(LibraryItemStateTrigger.Uninstall, LibraryItemLogicalState.UninstallingUpdatable);

            // A failed uninstall leaves the item in Local. Success moves it to Remote.
            this.Configure(LibraryItemLogicalState.Uninstalling)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.Local)
                .Permit(LibraryItemStateTrigger.ReportUninstallation, LibraryItemLogicalState.Remote);

            // Failure returns to LocalUpdatable, so the item keeps its updatable status.
            this.Configure(LibraryItemLogicalState.UninstallingUpdatable)
                .Permit(LibraryItemStateTrigger.ReportFailure, LibraryItemLogicalState.LocalUpdatable)
                .Permit(LibraryItemStateTrigger.ReportUninstallation, LibraryItemLogicalState.Remote);
        }
    }
}
