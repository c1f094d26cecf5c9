/*
 * Declares installation of imported file data, completing with either a Unit or a string.
 */
using System.Reactive;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.Core.Utils;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    public interface IImportedFileInstaller
    {
        Task<Either<Unit, string>> InstallAsync(IFileData fileData);
    }
}
