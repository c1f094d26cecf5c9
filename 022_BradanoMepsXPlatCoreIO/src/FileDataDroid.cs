/*
 * Implements IFileData by opening the existing file at a settable Path synchronously for
 * read-write access, returning the stream in an already completed task; a blank Path throws.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
namespace Bradano.Meps.XPlat.Core.IO
{
    internal class FileDataDroid : IFileData
    {
        public string Path { get; set; }
        public Task<FileStream> OpenReadWriteAsync()
        {
            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new InvalidOperationException("Pathis not set");
            }
            return Task.FromResult(System.IO.File.Open(Path, FileMode.Open, FileAccess.ReadWrite));
        }
    }
}
