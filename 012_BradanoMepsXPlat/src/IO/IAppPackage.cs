using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    /// <summary>
    /// The installed app: its version and the files shipped inside it.
    /// </summary>
    public interface IAppPackage {
        string AppVersion { get; }
        long BuildRevision { get; }
        string Path { get; }

        /// <summary>Opens a file shipped with the app, by its path relative to the package.</summary>
        Task<Stream> OpenAppPackageFile(string relativePath);
    }
}
