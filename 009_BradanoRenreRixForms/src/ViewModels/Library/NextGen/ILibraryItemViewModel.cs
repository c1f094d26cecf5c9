/*
 * Defines library item states and the base item contract. LibraryItemLogicalState has thirteen
 * fine-grained states, while the interface exposes only the five-value LibraryItemVisualState plus
 * a download progress; LibraryItemStateTrigger names eleven triggers. Each item also offers a
 * more-menu, whose choice comes back through the PromptMenuSelection interaction from the listed
 * MoreMenuOptions.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI;
using Bradano.RenreRix.Core.Utilities;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public enum LibraryItemLogicalState
    {
        Remote,
        ScanningDisk,
        PickingFile,
        Pinging,
        PingingUpdate,
        Downloading,
        DownloadingUpdate,
        Installing,
        InstallingUpdate,
        Local,
        LocalUpdatable,
        Uninstalling,
        UninstallingUpdatable,
    }

    public enum LibraryItemVisualState
    {
        Remote,
        Processing,
        Downloading,
        Local,
        LocalUpdatable,
    }

    public enum LibraryItemStateTrigger
    {
        ScanDisk,
        Ping,
        PickFile,
        Download,
        Install,
        ReportInstallation,
        Cancel,
        ReportFailure,
        Navigate,
        Uninstall,
        ReportUninstallation,
    }

    /// <summary>
    /// Origin of a stream request: MediaCategories or TocGrid.
    /// </summary>
    public enum StreamingFrom
    {
        MediaCategories,
        TocGrid,
    }

    public interface ILibraryItemViewModel : IGatekeeperClient, IDialogInteractionViewModel
    {
        string Title { get; }
        LibraryItemVisualState CurrentVisualState { get; }
        double DownloadProgress { get; }
        IEnumerable<LibraryItemMenuOutput> MoreMenuOptions { get; }
        ReactiveCommand<Unit, Unit> ShowMoreMenu { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
        /// <summary>
        /// The handler receives the offered options and answers with the chosen one.
        /// </summary>
        Interaction<IEnumerable<LibraryItemMenuOutput>, LibraryItemMenuOutput> PromptMenuSelection { get; }
    }
}
