/*
 * Reads files by relative path, copying one to an IFile or returning its bytes, and reports an app
 * version, build revision and bundle path.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.IO
{
    public interface IAppBundle
    {
        Task CopyAsync(string relativePathToSource, IFile destinationFile);
        Task<byte[]> GetFileBytesAsync(string relativePath);
        string GetAppVersion();
        long GetBuildRevision();
        string GetBundlePath();
    }
}
