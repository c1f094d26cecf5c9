/*
 * Feeds files to FileBroker the way other apps hand them to this one. Test files are written under
 * a "shared" folder and exposed through the "device.files" FileProvider. Sideloader validates
 * names and records installs, so the tests can check which files reached it, at what path and with
 * which bytes. One test delivers a single send intent, one delivers several clip items, and one
 * answers the get-content picker through AndroidDevice.ExternalActivities and checks the file
 * copied into the stream the app creates.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.Core.Utils;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// This class shares the static picker hook with DeviceServicesTests, so the collection keeps
    /// the two classes from running at the same time.
    /// </summary>
    [Collection(nameof(AndroidDevice.ExternalActivities))]
    public class FileBrokerageTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        /// <summary>Accepts names ending in .mp4 into folder, rejects the rest; installs by recording the file.</summary>
        private sealed class Sideloader : IImportedFileValidator, IImportedFileInstaller
        {
            private readonly string _folder;

            public Sideloader(string folder) => _folder = folder;

            /// <summary>
            /// Records the path and content of each installed file, in the order they were
            /// installed.
            /// </summary>
            public ConcurrentQueue<(string Path, byte[] Content)> Installed { get; } = new ConcurrentQueue<(string, byte[])>();

            /// <summary>
            /// The left side of the result is the path the file is copied to, under "Pending". The
            /// right side is the reason for a rejection. The check is case-sensitive, so a name
            /// ending in ".MP4" is rejected.
            /// </summary>
            public Task<Either<Uri, string>> ValidateAsync(string filename) => Task.FromResult(filename.EndsWith(".mp4")
                ? Either<Uri, string>.Create(new Uri(Path.Combine(_folder, "Pending", filename)))
                : Either<Uri, string>.Create("not a video"));

            public Task<Either<Unit, string>> InstallAsync(IFileData fileData)
            {
                // The bytes are read at install time, so the test compares what was copied to the
                // install path, not the shared source.
                Installed.Enqueue((fileData.Path, File.ReadAllBytes(fileData.Path)));
                return Task.FromResult(Either<Unit, string>.Create(Unit.Default));
            }
        }

        /// <summary>
        /// The seed is the size, so files of equal size get equal bytes. The returned URI is a
        /// content URI from the FileProvider, not a file path.
        /// </summary>
        private static (Android.Net.Uri Uri, byte[] Content) Share(string folder, string name, int size)
        {
            var content = new byte[size];
            new Random(size).NextBytes(content);
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "shared")).FullName, name);
            File.WriteAllBytes(path, content);
            return (FileProvider.GetUriForFile(Application.Context, "device.files", new Java.IO.File(path)), content);
        }

        [Fact]
        public async Task ReceivedFileIsCopiedAndHandedToValidatorAndInstaller()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var shared = Share(folder, "sjjm_E_001_r240P.mp4", 200_000);
            var sideloader = new Sideloader(folder);

            // A single send intent carries its file as the stream extra.
            await FileBroker.Current.ReceiveFilesAsync(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraStream, shared.Uri), sideloader, sideloader).WaitAsync(Wait);

            var installed = Assert.Single(sideloader.Installed);
            // The file is installed at the path the validator chose, not at its shared location.
            Assert.Equal(Path.Combine(folder, "Pending", "sjjm_E_001_r240P.mp4"), installed.Path);
            Assert.Equal(shared.Content, installed.Content);
        }

        [Fact]
        public async Task PickedFileIsCopiedIntoTheFileTheAppCreates()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var shared = Share(folder, "picked.mp4", 50_000);
            // Only a get-content request that lists video/mp4 among its MIME types is answered
            // with the shared file. Anything else is canceled.
            AndroidDevice.ExternalActivities = intent =>
                intent.Action == Intent.ActionGetContent && intent.GetStringArrayExtra(Intent.ExtraMimeTypes).Contains("video/mp4")
                    ? (Result.Ok, new Intent().SetData(shared.Uri))
                    : (Result.Canceled, null);
            var destination = Path.Combine(folder, "imported.mp4");

            // The first function opens the app's own destination file. The second decides which
            // picked names are accepted.
            var states = await FileBroker.Current
                .PickSingleFileAsync(FileTypeFilter.Mpeg4, name => Task.FromResult<Stream>(File.Create(destination)), name => name.EndsWith(".mp4"))
                .ToList().Timeout(Wait);

            // The picked file's name is taken from the content URI's display name.
            Assert.Equal(BrokeredFileState.CompletedSuccessfully, states.Last().BrokeredFileState);
            Assert.Equal("picked.mp4", states.Last().Filename);
            Assert.Equal(shared.Content, File.ReadAllBytes(destination));
        }

        [Fact]
        public async Task SeveralReceivedItemsInstallOnlyTheValidFiles()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var video = Share(folder, "a.mp4", 1000);
            var other = Share(folder, "b.txt", 10);
            // The clip mixes a video, a plain text item with no URI, and a text file. Only the
            // video passes both the URI check and the validator.
            var clip = ClipData.NewRawUri("shared", video.Uri);
            clip.AddItem(new ClipData.Item("some text"));
            clip.AddItem(new ClipData.Item(other.Uri));
            var sideloader = new Sideloader(folder);

            await FileBroker.Current.ReceiveFilesAsync(new Intent(Intent.ActionSendMultiple) { ClipData = clip }, sideloader, sideloader).WaitAsync(Wait);

            Assert.Equal(Path.Combine(folder, "Pending", "a.mp4"), Assert.Single(sideloader.Installed).Path);
        }
    }
}
