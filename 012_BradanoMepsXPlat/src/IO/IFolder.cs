using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    public interface IFolder {
        string Name { get; }
        string Path { get; }

        Task<bool> CheckExists();
        Task<IFile> CreateFile(string desiredName, CollisionOption collisionOption = CollisionOption.FailIfExists);
        Task<IFolder> CreateFolder(string desiredName, CollisionOption collisionOption = CollisionOption.FailIfExists);
        Task Delete();

        /// <summary>Null when the child does not exist.</summary>
        Task<IFile> GetFile(string name);
        Task<IEnumerable<IFile>> GetFiles();

        /// <summary>Null when the child does not exist.</summary>
        Task<IFolder> GetFolder(string name);
        Task<IEnumerable<IFolder>> GetFolders();
        Task<IFolder> GetParent();
        Task Rename(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists);

        /// <summary>Files of this folder matching the pattern, and one of the extensions when given.</summary>
        IObservable<IFile> Search(string pattern, IEnumerable<string> fileExtFilter = null);
    }
}
