/*
 * A file path plus an asynchronous way to open it read-write.
 */
using System.IO;
using System.Threading.Tasks;
namespace Bradano.Meps.XPlat.Core.IO
{
    public interface IFileData
    {
        string Path { get; }
        Task<FileStream> OpenReadWriteAsync();
    }
}
