/*
 * Declares creating, validating and restoring a user data backup file, with observables for data
 * changes and restore failures; ValidationResponse also feeds ShowRestoreConfirmDialogAsync.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.UserData
{
    public interface IBackupRestoreService
    {
        Task<IFile> CreateUserDataBackupAsync();

        Task<ValidationResponse> ValidateUserDataBackupAsync(IFile userDataBackup);

        Task<bool> RestoreUserDataBackupAsync(IFile userDataBackup);

        IObservable<Unit> UserdataChanged { get; }

        IObservable<Unit> RestoreFailed { get; }
    }
}
