/*
 * Exposes user data as an observable that first loads the user data folder and then reloads it
 * each time the backup/restore service raises UserdataChanged. Dependencies that are not passed in
 * come from the service locator. Replay(1).AutoConnect(1) shares one pipeline that starts with the
 * first subscriber and gives each later subscriber the latest loaded value.
 */
using CommonServiceLocator;

using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.IO;

namespace Bradano.RenreRix.Services.UserData
{
    public sealed class UserdataProvider : IUserdataProvider
    {
        public UserdataProvider(IBackupRestoreService backupRestore = null, IFileStorage fileStorage = null)
        {
            fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();

            Userdata = Observable.FromAsync
            (
                () => LoadUserdataAsync(fileStorage)
            )
            .Concat
            (
                Observable.Merge
                (
                    (backupRestore ?? ServiceLocator.Current.GetInstance<IBackupRestoreService>())
                        .UserdataChanged.Select
                        (
                            _ => LoadUserdataAsync(fileStorage)
                        )
                )
            )
            .Replay(1)
            .AutoConnect(1);
        }

        public IObservable<IUserdata> Userdata { get; }

        private static async Task<IUserdata> LoadUserdataAsync(IFileStorage fileStorage)
        {
            var folder = await fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath);
            return Bradano.Meps.RenreRix.Userdata.Userdata.Create(new DirectoryInfo(folder.Path));
        }
    }
}
