/*
 * Wraps one directory path as an IFolder and does its work through Java.IO.File calls. Each
 * instance holds only a path string and caches nothing, so every method checks the file system
 * again, and two instances for the same path compare equal. Public methods check their arguments
 * synchronously, then do the disk work inside Task.Run, so argument errors are thrown at the call
 * while I/O errors come through the returned task. Child files and folders are returned as
 * FileAndroid and FolderAndroid objects built from combined paths, and the create methods settle
 * name clashes according to CollisionOption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Validation;
using Bradano.RenreRix.Core.IO;

namespace Bradano.RenreRix.Droid.Core.IO
{
    internal sealed class FolderAndroid : IFolder
    {
        internal FolderAndroid(string path)
        {
            this.Path = path;
            // Takes the last path segment, so "/data/docs" gives "docs", while a path ending in a
            // separator gives an empty name.
            this.Name = System.IO.Path.GetFileName(path);
        }

        public string Name { get; }

        public string Path { get; private set; }

        public Task<IFile> CreateFileAsync(string name, CollisionOption collisionOption = CollisionOption.FailIfExists)
        {
            // Validate.
            Requires.NotNullOrEmpty(name, "name");
            // A leading separator makes the name rooted, and Path.Combine then returns the name
            // alone, which would place the file outside this folder.
            Requires.Argument(!name.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase), "name", "Filename must not start with a directory separator.");

            return Task.Run(() =>
            {
                // Ensure that this existing (non-root) folder exists.
                RequireExists();

                bool shouldCreate = true;

                // Build future file path and create it.
                var nativeFile = new Java.IO.File(System.IO.Path.Combine(this.Path, name));
                // CreateNewFile returns false when an entry with this name already exists, which
                // sends control into the collision handling below.
                if (!nativeFile.CreateNewFile())
                {
                    // Special cases.
                    shouldCreate = false;
                    switch (collisionOption)
                    {
                        case CollisionOption.FailIfExists:
                            // Fail
                            throw new IOException("File already exists " + nativeFile.Path);
                        case CollisionOption.ReplaceExisting:
                            nativeFile.Delete();
                            // If the second create fails after the delete, shouldCreate stays
                            // false and the final check throws an IOException.
                            if (nativeFile.CreateNewFile())
                                shouldCreate = true;
                            break;
                        // A new file next to it, named name_1, name_2 and so on.
                        case CollisionOption.GenerateUniqueName:
                            nativeFile = new Java.IO.File(FileAndroid.GenerateUniqueFilename(nativeFile.Path));
                            shouldCreate = nativeFile.CreateNewFile();
                            break;
                        // The existing file is returned as is.
                        case CollisionOption.OpenIfExists:
                            shouldCreate = true;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(collisionOption));
                    }
                }

                // Return proper result.
                return shouldCreate ?
                    (IFile)new FileAndroid(nativeFile.Path) :
                    throw new IOException(nameof(CreateFileAsync));
            });
        }

        public Task<IFolder> CreateFolderAsync(string name, CollisionOption collisionOption = CollisionOption.FailIfExists)
        {
            // Validate.
            Requires.NotNullOrEmpty(name, "name");
            Requires.Argument(!name.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase), "name", "Folder name must not start with a directory separator.");

            return Task.Run(() =>
            {
                bool shouldCreate = true;

                // Ensure that this existing (non-root) folder exists.
                RequireExists();

                // Build future folder path and (try to) create it.
                string desiredNewPath = System.IO.Path.Combine(this.Path, name);
                // The collision rules run only when something already exists at the path;
                // otherwise the folder is created directly.
                if (new Java.IO.File(desiredNewPath).Exists())
                {
                    // Special cases.
                    switch (collisionOption)
                    {
                        case CollisionOption.FailIfExists:
                            throw new IOException(desiredNewPath + " already exists.");
                        case CollisionOption.ReplaceExisting:
                            // The old folder and all its contents are removed first, so the Mkdir
                            // below can create an empty folder in its place.
                            DeleteFolderRecursively(new Java.IO.File(desiredNewPath));
                            break;
                        case CollisionOption.GenerateUniqueName:
                            desiredNewPath = FileAndroid.GenerateUniqueFilename(desiredNewPath);
                            break;
                        // The existing folder is returned as is.
                        case CollisionOption.OpenIfExists:
                            shouldCreate = false;
                            break;
                        // An unknown option leaves shouldCreate true, so Mkdir on the existing
                        // path returns false and an IOException is thrown.
                        default:
                            break;
                    }
                }

                // See above.
                if (shouldCreate)
                {
                    // Create new directory
                    if (!new Java.IO.File(desiredNewPath).Mkdir())
                        throw new IOException(nameof(CreateFolderAsync));
                }

                // Return proper result.
                return (IFolder)new FolderAndroid(desiredNewPath);
            });
        }

        public Task DeleteAsync(bool recursive)
        {
            return Task.Run(() =>
            {
                var nativeFolder = new Java.IO.File(this.Path);
                // In the non-recursive case, a folder that is already gone completes without
                // error, because the exception needs both a failed Delete and a folder that still
                // exists.
                if (recursive)
                {
                    DeleteFolderRecursively(nativeFolder);
                }
                else
                {
                    // For non-recursive case, delete atom. If folder contains files or subfolders, exception is thrown.
                    if (!nativeFolder.Delete() && nativeFolder.Exists())
                        throw new IOException("Could not delete " + this.Path + " non-recursively. Likely contains files and/or folders.");

                    return;
                }
            });
        }

        public Task<bool> GetExistsAsync()
        {
            return Task.Run(() =>
            {
                var folder = new Java.IO.File(Path);
                // Both an existing entry and a directory are required, so a plain file at this
                // path reports false.
                return folder.Exists() && folder.IsDirectory ? true : false;
            });
        }

        /// <summary>
        /// The name is checked before the task starts, so a null or empty name throws at the call
        /// rather than through the task, and a missing entry yields null instead of an exception.
        /// </summary>
        public Task<IFile> GetFileAsync(string name)
        {
            // Validate.
            Requires.NotNullOrEmpty(name, "name");

            // Determine local path for new file and fail if file does not exist.
            string pathToFile = System.IO.Path.Combine(this.Path, name);
            var nativeFile = new Java.IO.File(pathToFile);

            // Return new instance.
            return Task.Run<IFile>(() =>
            {
                return nativeFile.Exists() ? new FileAndroid(pathToFile) : null;
            });
        }

        public Task<IReadOnlyList<IFile>> GetFilesAsync()
        {
            return Task.Run<IReadOnlyList<IFile>>(() =>
            {
                // ListFiles returns null when the path is not a readable directory, and the
                // null-conditional carries that null on so it is reported as
                // DirectoryNotFoundException.
                var filesInPath = new Java.IO.File(this.Path).ListFiles()?.Where(f => f.IsFile);
                if (filesInPath == null)
                    throw new DirectoryNotFoundException(this.Path);

                // ToList builds the list inside the task, so the directory is read before the task
                // completes.
                return filesInPath.Select(f => (IFile)new FileAndroid(f.Path)).ToList();
            });
        }

        public Task<IFolder> GetFolderAsync(string name)
        {
            // Validate.
            Requires.NotNullOrEmpty(name, "name");
            Requires.Argument(!name.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase), "name", "Folder name must not start with a directory separator.");

            // Determine local path for new folder and fail of folder does not exist.
            string combinedPath = System.IO.Path.Combine(this.Path, name);
            return Task.Run<IFolder>(() =>
            {
                var possibleNewFolder = new Java.IO.File(combinedPath);
                // Only existence is checked here, and null tells the caller that nothing is at the
                // combined path.
                return possibleNewFolder.Exists() ? new FolderAndroid(combinedPath) : null;
            });
        }

        public Task<IReadOnlyList<IFolder>> GetFoldersAsync()
        {
            return Task.Run<IReadOnlyList<IFolder>>(() =>
            {
                // Uses the same null handling as GetFilesAsync but keeps only directory entries.
                var folderChildren = new Java.IO.File(this.Path).ListFiles()?.Where(f => f.IsDirectory);
                if (folderChildren == null)
                    throw new DirectoryNotFoundException(this.Path);

                return folderChildren.Select(f => (IFolder)new FolderAndroid(f.Path)).ToList();
            });
        }

        public override bool Equals(object obj)
        {
            var other = (IFolder)obj;
            // Equality compares exact, case-sensitive path strings, so "/a/b" and "/a/b/" count as
            // different folders.
            return other != null && other.Path == this.Path;
        }

        public override int GetHashCode()
        {
            // Hashes the same Path that Equals compares, so folders that compare equal get the
            // same hash code.
            return this.Path.GetHashCode();
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Deletes children before the folder itself and recurses into subfolders, because a Java
        /// directory delete fails while entries remain. A null listing, as for a plain file or a
        /// missing path, goes straight to deleting the entry itself.
        /// </summary>
        private static void DeleteFolderRecursively(Java.IO.File folder)
        {
            var files = folder.ListFiles();
            if (files != null)
            {
                foreach (Java.IO.File child in files)
                {
                    if (child.IsDirectory)
                    {
                        DeleteFolderRecursively(child);
                    }
                    else
                    {
                        child.Delete();
                    }
                }
            }

            folder.Delete();
        }

        /// <summary>
        /// Called at the start of both create tasks, so a missing parent is reported as
        /// DirectoryNotFoundException rather than as a failed create.
        /// </summary>
        private void RequireExists()
        {
            if (!new Java.IO.File(this.Path).Exists())
                throw new DirectoryNotFoundException(this.Path);
        }
    }
}
