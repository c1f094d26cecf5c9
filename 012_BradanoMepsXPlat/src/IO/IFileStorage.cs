using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    /// <summary>
    /// The app's storage: its root folders, its package, and the folders of the media libraries.
    /// </summary>
    public interface IFileStorage {
        IFolder AppStorageRoot { get; }
        IFolder AppExternalStorageRoot { get; }
        IFolder AppSupportRoot { get; }
        IAppPackage AppPackage { get; }

        /// <summary>Free bytes on the volume holding the folder.</summary>
        Task<ulong> CheckAvailableSpace(IFolder folder);

        /// <summary>Emits the library's folders, one per writable volume, and again when volumes change.</summary>
        IObservable<IEnumerable<IFolder>> GetAvailableStorageLocations(FileStorageLibrary fileStorageLibrary);

        /// <summary>Null when no file exists at the path.</summary>
        Task<IFile> GetFile(string path);

        /// <summary>Null when no folder exists at the path.</summary>
        Task<IFolder> GetFolder(string path);
    }
}
