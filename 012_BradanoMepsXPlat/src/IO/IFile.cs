/*
 * Defines the file handle the storage layer hands out; FileEx builds hashing, zipping and
 * extracting on the streams from OpenRead and OpenReadWrite.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    public interface IFile {
        string Name { get; }
        string Path { get; }

        Task<bool> CheckExists();

        /// <summary>Copies into the folder under the same name.</summary>
        Task Copy(IFolder destination, CollisionOption collisionOption = CollisionOption.FailIfExists);
        Task Delete();
        Task<DateTimeOffset> GetLastModified();
        Task<long> GetLength();
        Task<IFolder> GetParent();

        /// <summary>Moves into the folder under the same name.</summary>
        Task Move(IFolder destination, CollisionOption collisionOption = CollisionOption.FailIfExists);
        Task<Stream> OpenRead();
        /// <summary>
        /// CompressAllFilesAsync truncates this stream itself before writing a new archive.
        /// </summary>
        Task<Stream> OpenReadWrite();
        /// <summary>
        /// As with Copy and Move, the default collision option makes it fail when the name is
        /// taken.
        /// </summary>
        Task Rename(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists);
    }
}
