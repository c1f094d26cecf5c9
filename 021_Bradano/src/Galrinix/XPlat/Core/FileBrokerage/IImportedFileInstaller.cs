using System.Reactive;
using System.Threading.Tasks;
using Bradano.Galrinix.XPlat.Core.IO;
using Bradano.Galrinix.XPlat.Core.Utils;

namespace Bradano.Galrinix.XPlat.Core.FileBrokerage
{
    public interface IImportedFileInstaller
    {
        /// <summary>
        /// Returns Unit when installation succeeds, otherwise a string.
        /// </summary>
        Task<Either<Unit, string>> InstallAsync(IFileData fileData);
    }
}
