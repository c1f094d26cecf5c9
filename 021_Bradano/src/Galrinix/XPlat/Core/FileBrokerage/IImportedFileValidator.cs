using System;
using System.Threading.Tasks;
using Bradano.Galrinix.XPlat.Core.IO;
using Bradano.Galrinix.XPlat.Core.Utils;

namespace Bradano.Galrinix.XPlat.Core.FileBrokerage
{
    public interface IImportedFileValidator
    {
        /// <summary>
        /// Returns a Uri when the file is valid, otherwise a string.
        /// </summary>
        Task<Either<Uri, string>> ValidateAsync(string filename);
    }
}
