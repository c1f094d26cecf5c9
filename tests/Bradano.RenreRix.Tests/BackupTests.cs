/*
 * Checks a full user data backup cycle through the app's services: a playlist made before the
 * backup survives a restore, one added afterwards is dropped, and a restore from a file that is
 * not a zip returns false and leaves the restored data in place. Before each step that should
 * replace the live userdata, the test subscribes to the next emission of Userdata and then awaits
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Services.UserData;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    [Collection("Network")]
    public class BackupTests
    {
        /// <summary>
        /// Upper bound on each awaited reload, so a reload that never arrives fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        [Fact]
        public async Task UserDataIsRestoredFromItsBackupAndAFailedRestoreKeepsTheLiveData()
        {
            AppServices.Start();
            var provider = AppServices.Get<IUserdataProvider>();
            var backups = AppServices.Get<IBackupRestoreService>();
            await (await provider.Userdata.FirstAsync()).PlaylistCollection.CreatePlaylistAsync("Kept");

            // Skip(1) passes over the userdata already current, so this task completes only on the
            // reload the test expects after the backup is made. Subscribing before the call keeps
            // that emission from being missed.
            var reloaded = provider.Userdata.Skip(1).FirstAsync().ToTask();
            var backup = await backups.CreateUserDataBackupAsync();
            Assert.EndsWith(".renrerix", backup.Name);
            Assert.True((await backups.ValidateUserDataBackupAsync(backup)).Valid);
            // Added on the reloaded userdata after the backup was taken, so a correct restore must
            // remove it.
            await (await reloaded.WaitAsync(Wait)).PlaylistCollection.CreatePlaylistAsync("Added later");

            reloaded = provider.Userdata.Skip(1).FirstAsync().ToTask();
            Assert.True(await backups.RestoreUserDataBackupAsync(backup));
            Assert.Equal((true, false), await KeptNotAddedAsync(await reloaded.WaitAsync(Wait)));

            // The file has the backup extension but holds plain text, so the restore must fail
            // while the userdata still reloads with "Kept" present and "Added later" absent.
            var broken = Path.Combine(Directory.CreateTempSubdirectory().FullName, "broken.renrerix");
            File.WriteAllText(broken, "not a zip");
            reloaded = provider.Userdata.Skip(1).FirstAsync().ToTask();
            Assert.False(await backups.RestoreUserDataBackupAsync(await AppServices.Get<IFileStorage>().GetFile(broken)));
            Assert.Equal((true, false), await KeptNotAddedAsync(await reloaded.WaitAsync(Wait)));
        }

        /// <summary>
        /// Whether the userdata holds "Kept" and "Added later" (other tests' playlists may be there too).
        /// </summary>
        private static async Task<(bool, bool)> KeptNotAddedAsync(IUserdata userdata)
        {
            // Reads only the first emission of the playlist list and of each name, and awaits all
            // the names at once.
            var playlists = await userdata.PlaylistCollection.Playlists.FirstAsync();
            var names = await Task.WhenAll(playlists.Select(playlist => playlist.Name.FirstAsync().ToTask()));
            return (names.Contains("Kept"), names.Contains("Added later"));
        }
    }
}
