/*
 * Describes the storage service that FileStorage forwards each of its members to: five folder
 * paths, a temp-file test, lookup by KnownFolder, preferred and available locations per
 * MediaLibrary, file and folder lookup by path, and a space check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.IO
{
    public interface IFileStorage
    {
        string DataFolderPath { get; }
        string PublicationsFolderPath { get; }
        string MediaFolderPath { get; }
        string UserDataFolderPath { get; }
        string TempFolderPath { get; }

        bool IsTempFile(string path);
        Task<IFolder> GetKnownFolderAsync(KnownFolder knownFolder);
        Task<IFolder> GetPreferredStorageLocationAsync(MediaLibrary mediaLibrary);
        Task SetPreferredStorageLocationAsync(MediaLibrary mediaLibrary, IFolder folder);
        Task<IReadOnlyList<IFolder>> GetAvailableStorageLocationsAsync(MediaLibrary mediaLibrary);
        Task<IFile> GetFileAsync(string path);
        Task<IFolder> GetFolderAsync(string path);
        Task<long> CheckAvailableSpaceAsync(IFolder folder);
    }
}
