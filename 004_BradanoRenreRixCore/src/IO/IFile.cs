/*
 * Describes a file by name and path, with existence check, copy to another IFile, delete, open as
 * a Stream, rename, timestamp and length.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.IO
{
    public interface IFile
    {
        string Name { get; }
        string Path { get; }

        Task<bool> GetExistsAsync();
        Task CopyAsync(IFile destinationFile);
        Task DeleteAsync();
        /// <summary>
        /// FileAccess here is this namespace's enum, not System.IO.FileAccess, because types in the
        /// enclosing namespace win over using imports.
        /// </summary>
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task RenameAsync(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists);
        Task<DateTimeOffset> GetLastModifiedAsync();
        Task<long> GetLengthAsync();
    }
}
