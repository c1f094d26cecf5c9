/*
 * Declares asynchronous validation of a filename that yields either a Uri or a string.
 */
using System;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.IO;
using Bradano.Meps.XPlat.Core.Utils;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    public interface IImportedFileValidator
    {
        Task<Either<Uri, string>> ValidateAsync(string filename);
    }
}
