/*
 * Describes a folder by name and path, with ways to test existence, create or delete it, and list
 * or look up the folders and files it holds.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.IO
{
    public interface IFolder
    {
        string Name { get; }
        string Path { get; }

        Task<bool> GetExistsAsync();
        /// <summary>
        /// Callers that omit the collision option get FailIfExists, here and in CreateFileAsync.
        /// </summary>
        Task<IFolder> CreateFolderAsync(string desiredName, CollisionOption creationCollisionOption = CollisionOption.FailIfExists);
        Task DeleteAsync(bool recursive);
        Task<IFile> CreateFileAsync(string desiredName, CollisionOption creationCollisionOption = CollisionOption.FailIfExists);
        Task<IFolder> GetFolderAsync(string name);
        Task<IReadOnlyList<IFolder>> GetFoldersAsync();
        Task<IFile> GetFileAsync(string name);
        Task<IReadOnlyList<IFile>> GetFilesAsync();
    }
}
