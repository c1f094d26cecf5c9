/*
 * Reads files packaged as Android assets and reports the installed package's version. CopyAsync
 * gets an asset's bytes from GetFileBytesAsync, which opens the asset through the AssetManager
 * given to the constructor and buffers it whole in memory, then writes those bytes to the
 * destination file. The version methods query the PackageManager for the running app on each call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.App;
using Android.Content.PM;
using AndroidX.Core.Content.PM;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core;

namespace Bradano.RenreRix.Droid.Core.IO
{
    public sealed class AppBundleAndroid : IAppBundle
    {
        private readonly AssetManager _assetManager;

        public AppBundleAndroid(AssetManager assetManager)
        {
            _assetManager = assetManager;
        }

        public async Task CopyAsync(string relativePathToSource, IFile destinationFile)
        {
            Validation.Requires.NotNullOrEmpty(relativePathToSource, nameof(relativePathToSource));
            Validation.Requires.NotNull(destinationFile, nameof(destinationFile));

            var contents = await GetFileBytesAsync(relativePathToSource).ConfigureAwait(false);
            await destinationFile.WriteAllBytesAsync(contents).ConfigureAwait(false);
        }

        public Task<byte[]> GetFileBytesAsync(string relativePathToSource)
        {
            Validation.Requires.NotNullOrEmpty(relativePathToSource, nameof(relativePathToSource));

            // The read is synchronous and the stream is disposed before the completed task is
            // returned. Because the method is not async, a missing asset throws from Open directly
            // instead of faulting the task.
            using (var stream = _assetManager.Open(relativePathToSource))
            {
                return Task.FromResult(CopyStreamToMemoryStream(stream).ToArray());
            }
        }

        public string GetAppVersion()
        {
            var app = Application.Context;
            var packageInfo = app.PackageManager.GetPackageInfo(app.PackageName, 0);
            // Example: version name 2.1 with version code 1234 gives "2.1 (1234)".
            return $"{packageInfo.VersionName} ({GetBuildRevision()})";
        }

        public long GetBuildRevision()
        {
            var app = Application.Context;
            var packageInfo = app.PackageManager.GetPackageInfo(app.PackageName, 0);
            // PackageInfoCompat gives the full long version code on every API level.
            return PackageInfoCompat.GetLongVersionCode(packageInfo);
        }

        public string GetBundlePath()
        {
            return ".";
        }

        private static MemoryStream CopyStreamToMemoryStream(Stream stream)
        {
            var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream;
        }
    }
}
