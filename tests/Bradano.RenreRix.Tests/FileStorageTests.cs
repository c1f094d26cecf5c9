/*
 * Resolves the app's folders on the device and checks how files are created, named and copied. The
 * paths of RenviniaFileStorage and the Meps storage are compared with the app's files directory
 * and the Movies library. CoreStorage.TestInstance is set to a FileStorageAndroid before any
 * static CoreStorage call, since those calls go through it. The last test checks that a copy with
 * progress stops where a short source ends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.IO;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Droid.Core.IO;
using Bradano.RenreRix.IO;
using Plugin.Settings;
using Xunit;
using CoreStorage = Bradano.RenreRix.Core.IO.FileStorage;
using CollisionOption = Bradano.RenreRix.Core.IO.CollisionOption;

namespace Bradano.RenreRix.Tests
{
    public class FileStorageTests
    {
        [Fact]
        public async Task AppFoldersAreResolvedOnTheDeviceAndCreated()
        {
            var files = Application.Context.FilesDir.AbsolutePath;
            Assert.StartsWith(AndroidDevice.Root, files);
            Assert.Equal(Path.Combine(files, "RenreRix", "Data"), RenviniaFileStorage.DataFolderPath);
            // The media store path sits beside the app's data folder, under the files directory,
            // not inside it.
            Assert.Equal(Path.Combine(files, "Media", "Library"), RenviniaFileStorage.AndroidMediatorStorePath);
            Assert.True(RenviniaFileStorage.IsTempFile(Path.Combine(RenviniaFileStorage.MediaFolderPath, "Pending", "a.mp4")));

            var storage = Bradano.Meps.XPlat.IO.FileStorage.Create();
            var movies = (await storage.GetAvailableStorageLocations(FileStorageLibrary.Videos).FirstAsync()).Single();
            Assert.True(await movies.CheckExists());
            Assert.Equal("Movies", movies.Name);

            // The static calls that follow are answered by this instance, so it has to be set
            // first.
            CoreStorage.TestInstance = new FileStorageAndroid(CrossSettings.Current);
            var media = await CoreStorage.GetKnownFolderAsync(KnownFolder.Media);
            // Asking for the media folder also creates its "Pending" subfolder.
            Assert.True(Directory.Exists(Path.Combine(media.Path, "Pending")));
            Assert.True(Directory.Exists(CoreStorage.DataFolderPath));
            var videos = await CoreStorage.GetPreferredStorageLocationAsync(MediaLibrary.Videos);
            // The preferred video location is an app-named folder inside the Movies library found
            // above.
            Assert.Equal(Path.Combine(movies.Path, "RenreRix"), videos.Path);
            Assert.True(await videos.GetExistsAsync());
        }

        [Fact]
        public async Task CollisionOptionsAndRenameFailuresActAsNamed()
        {
            CoreStorage.TestInstance = new FileStorageAndroid(CrossSettings.Current);
            var temp = await CoreStorage.GetKnownFolderAsync(KnownFolder.Temp);
            var folder = await temp.CreateFolderAsync(Guid.NewGuid().ToString("N"));

            var first = await folder.CreateFileAsync("a.mp4");
            // The second file with the same name gets "_1" added before its extension.
            var second = await folder.CreateFileAsync("a.mp4", CollisionOption.GenerateUniqueName);
            Assert.Equal(Path.Combine(folder.Path, "a_1.mp4"), second.Path);
            Assert.True(await second.GetExistsAsync());

            var sub = await folder.CreateFolderAsync("Pending");
            // OpenIfExists returns the folder that already exists, which compares equal to the one
            // created before.
            Assert.Equal(sub, await folder.CreateFolderAsync("Pending", CollisionOption.OpenIfExists));

            // A rename into a folder that does not exist throws, and the file keeps its old name.
            await Assert.ThrowsAsync<IOException>(() => first.RenameAsync(Path.Combine("missing", "b.mp4")));
            Assert.Equal("a.mp4", first.Name);
        }

        [Fact]
        public async Task CopyWithProgressEndsAtTheEndOfAShortSource()
        {
            var compressed = new MemoryStream();
            // The GZip stream is told to leave the memory stream open, so the compressed bytes can
            // be rewound and read after it is disposed.
            using (var zip = new GZipStream(compressed, CompressionLevel.Fastest, true))
                zip.Write(new byte[1000], 0, 1000);
            compressed.Position = 0;
            var destination = new MemoryStream();

            using (var source = new GZipStream(compressed, CompressionMode.Decompress))
            {
                // The expected length is 5000 but the source yields only 1000 bytes. The copy ends
                // when the source does, and its last progress is 1000 / 5000 = 0.2.
                var last = await source.CopyToWithProgress(destination, 5000).LastAsync().Timeout(TimeSpan.FromSeconds(10));
                Assert.Equal(0.2, last);
            }

            Assert.Equal(1000, destination.Length);
        }
    }
}
