/*
 * Declares awaitable UI dialogs for restoring a backup, sideloaded media, a publication's table of
 * contents and failed or rejected installs, plus an enum naming where a sideload came from.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Core
{
    /// <summary>
    /// Shows alerts in UI.
    /// </summary>
    public interface IViewPresentationService
    {
        Task<bool> ShowRestoreConfirmDialogAsync(ValidationResponse response);

        Task ShowRestoreResultDialogAsync(bool success);

        Task ShowSideloadMediaDialogAsync(List<IFile> mediaFiles);

        Task ShowPublicationTocAsync(IPublicationCard pubCard);

        Task ShowWrongFileDialogAsync();

        Task ShowInstallationFailedDialogAsync();

        Task ShowNotNewerThanPreviouslyInstalledDialog(string title);
    }

    public enum SideloadSource
    {
        /// <summary>
        /// Values are numbered explicitly, so they stay fixed if members are reordered.
        /// </summary>
        Application = 0,
        Share = 1,
    }
}
