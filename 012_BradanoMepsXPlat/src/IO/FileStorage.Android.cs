/*
 * Supplies the Android implementation behind FileStorage. Create returns a storage object whose
 * roots come from the app's internal and external files directories, and the folder and file
 * wrappers it hands out map each operation onto System.IO calls run with Task.Run. PlatformFile
 * and PlatformFolder hold only a path string, which Move, Rename and Delete update or clear, so
 * later calls either follow the item or fail on the cleared path. Video and audio storage-location
 * lists are pushed again whenever Android delivers a media mount, eject or removal broadcast,
 * through a static subject. File and folder equality goes through PathsAreEqual.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using EnvironmentApp = Android.OS.Environment;
using AndroidX.Core.Content.PM;
using System.Linq;

namespace Bradano.Meps.XPlat.IO {
    public static partial class FileStorage {
        public static IFileStorage Create() {
            return new PlatformFileStorage();
        }

        /// <summary>
        /// GetFullPath resolves relative and dot segments before the ordinal, case-insensitive
        /// comparison, so "/data/a/../B" and "/data/b" count as equal.
        /// </summary>
        public static bool PathsAreEqual(string path1, string path2) {
            return string.Equals(System.IO.Path.GetFullPath(path1), System.IO.Path.GetFullPath(path2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Android creates this receiver from the attributes for media mount, eject and removal.
        /// OnReceive signals a subject shared by all instances, including those from Create.
        /// </summary>
        [BroadcastReceiver(Enabled = true, Exported = true)]
        [IntentFilter(new[] { Intent.ActionMediaRemoved, Intent.ActionMediaEject, Intent.ActionMediaMounted }, DataScheme = "file")]
        private class PlatformFileStorage : BroadcastReceiver, IFileStorage {
            // Static so the receiver instance Android creates and the instances returned by Create
            // share one stream. Nothing completes it, so subscribers stay attached for the life of
            // the process.
            private static readonly Subject<Unit> _requeryStorageLocations = new Subject<Unit>();

            public IFolder AppExternalStorageRoot { get; }

            public IFolder AppStorageRoot { get; }
            public IFolder AppSupportRoot => AppStorageRoot;

            public IAppPackage AppPackage { get; }

            public PlatformFileStorage() {

                // GetExternalFilesDir returns null when shared storage is unavailable, and
                // construction then fails rather than leaving a root unset.
                string appExternalStoragePath = Android.App.Application.Context.GetExternalFilesDir(null)?.AbsolutePath;
                if (appExternalStoragePath == null) {
                    throw new Exception("Could not find app external storage root directory.");
                }
                AppExternalStorageRoot = new PlatformFolder(appExternalStoragePath);

                string appRoot = Android.App.Application.Context.FilesDir?.AbsolutePath;
                if (appRoot == null) {
                    throw new Exception("Could not find app storage root directory.");
                }
                AppStorageRoot = new PlatformFolder(appRoot);
                AppPackage = new PlatformAppPackage();
            }

            public Task<ulong> CheckAvailableSpace(IFolder folder) {
                // FreeSpace counts free bytes on the partition holding the folder path, and the
                // long is cast to ulong. A path that names no partition yields 0 rather than an
                // error.
                return Task.FromResult((ulong)new Java.IO.File(folder.Path).FreeSpace);
            }

            public IObservable<IEnumerable<IFolder>> GetAvailableStorageLocations(FileStorageLibrary fileStorageLibrary) {
                string storagePath;
                // Only Video and Audio are mapped; any other library value throws before an
                // observable is built.
                switch (fileStorageLibrary) {
                    case FileStorageLibrary.Video:
                        storagePath = EnvironmentApp.DirectoryMovies;
                        break;
                    case FileStorageLibrary.Audio:
                        storagePath = EnvironmentApp.DirectoryMusic;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"{fileStorageLibrary}");
                }
                // The first source emits the current list at once; the second re-reads it on each
                // media broadcast, so the merged sequence never completes. GetExternalFilesDirs
                // has one entry per storage volume, null for an unavailable one, and both nulls
                // and unwritable directories are dropped. Where and Select are lazy, so CanWrite
                // runs when the subscriber enumerates each list.
                return Observable.Merge(
                    Observable.Return<IEnumerable<IFolder>>(Android.App.Application.Context.GetExternalFilesDirs(storagePath).Where(f => f != null && f.CanWrite()).Select(f => new PlatformFolder(f.Path))),
                    _requeryStorageLocations.AsObservable().SelectMany(_ => Observable.Return<IEnumerable<IFolder>>(Android.App.Application.Context.GetExternalFilesDirs(storagePath).Where(f => f != null && f.CanWrite()).Select(f => new PlatformFolder(f.Path))))
                );
            }

            // Returns null rather than throwing when nothing exists at the path.
            public async Task<IFile> GetFile(string path) {
                var file = new PlatformFile(path);
                return file != null && await file.CheckExists().ConfigureAwait(false) ? file : null;
            }

            public async Task<IFolder> GetFolder(string path) {
                var folder = new PlatformFolder(path);
                return folder != null && await folder.CheckExists().ConfigureAwait(false) ? folder : null;
            }

            // For notifying available storage locations.
            public override void OnReceive(Context context, Intent intent) {
                // Any broadcast that passes the filter, whatever its action, triggers one re-query
                // for every subscriber of GetAvailableStorageLocations.
                _requeryStorageLocations.OnNext(Unit.Default);
            }
        }

        private class PlatformAppPackage : IAppPackage {
            /// <summary>
            /// Combines the package version name with the numeric version code, e.g. "2.1 (57)". A
            /// missing PackageManager leaves the name part empty.
            /// </summary>
            public string AppVersion => $"{Android.App.Application.Context.PackageManager?.GetPackageInfo(Android.App.Application.Context.PackageName ?? string.Empty, 0)?.VersionName} ({BuildRevision})";

            public long BuildRevision => PackageInfoCompat.GetLongVersionCode(
                Android.App.Application.Context.PackageManager?.GetPackageInfo(Android.App.Application.Context.PackageName ?? string.Empty, 0));

            public string Path => ".";

            public Task<Stream> OpenAppPackageFile(string relativePath) {
                try {
                    // Backslashes are converted to the platform separator first, e.g.
                    // "media\intro.txt" becomes "media/intro.txt". Assets.Open runs synchronously,
                    // so the mapped FileNotFoundException is thrown by the call itself rather than
                    // through the returned task.
                    return Task.FromResult(Android.App.Application.Context.Assets.Open(relativePath.Replace('\\', System.IO.Path.DirectorySeparatorChar)));
                } catch (Java.IO.FileNotFoundException ex) {
                    throw new FileNotFoundException(ex.Message, relativePath, ex);
                }
            }
        }
    }

    internal class PlatformFile : IFile {
        private string _path;

        internal PlatformFile(string path) {
            _path = path;
        }

        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// After Delete clears _path, every member that reads Path throws FileNotFoundException.
        /// </summary>
        public string Path => _path ?? throw new FileNotFoundException();

        public Task<bool> CheckExists() {
            // Copies the field first, so a cleared path reports false instead of throwing.
            string path = _path;
            return path == null ? Task.FromResult(false) : Task.Run(() => System.IO.File.Exists(path));
        }

        public Task Copy(IFolder destination, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            // The copy keeps the file name. Only ReplaceExisting lets File.Copy overwrite; with
            // any other option an existing target makes it throw. This object still refers to the
            // source file.
            return Task.Run(() => {
                System.IO.File.Copy(
                    Path,
                    System.IO.Path.Combine(destination.Path, Name),
                    collisionOption == CollisionOption.ReplaceExisting);
            });
        }

        public Task Delete() {
            return Task.Run(() => {
                System.IO.File.Delete(Path);
                _path = null;
            });
        }

        public Task<DateTimeOffset> GetLastModified() {
            return Task.Run(() => {
                var dateTime = System.IO.File.GetLastWriteTime(Path);
                // GetLastWriteTime does not throw for a missing file but returns a fixed early
                // time, which this test recognises and turns into FileNotFoundException.
                if (IsNotInitialized(dateTime)) {
                    throw new FileNotFoundException(Path);
                }

                return new DateTimeOffset(dateTime);
            });
        }

        public Task<long> GetLength() {
            return Task.Run(() => {
                var length = new FileInfo(Path).Length;
                // A zero length alone cannot tell an empty file from a missing one, so only in
                // that case does the existence check run.
                if (length == default) {
                    // Length may be zero if the file does not exist.
                    if (!System.IO.File.Exists(Path)) {
                        throw new FileNotFoundException(Path);
                    }
                }

                return length;
            });
        }

        public Task<IFolder> GetParent() {
            return Task.FromResult<IFolder>(new PlatformFolder(System.IO.Path.GetDirectoryName(Path)));
        }

        public Task Move(IFolder destination, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            return Task.Run(() => {
                string destinationPath = System.IO.Path.Combine(destination.Path, Name);
                // File.Move does not overwrite, so ReplaceExisting deletes the target first. With
                // any other option an existing target makes the move throw.
                if (collisionOption == CollisionOption.ReplaceExisting
                    && System.IO.File.Exists(destinationPath)) {
                    System.IO.File.Delete(destinationPath);
                }

                string combinedPath = System.IO.Path.Combine(destination.Path, Name);
                System.IO.File.Move(Path, combinedPath);
                // Updating the path keeps this object pointing at the moved file.
                _path = combinedPath;
            });
        }

        public Task<Stream> OpenRead() {
            return Task.Run(() => (Stream)System.IO.File.OpenRead(Path));
        }

        public Task<Stream> OpenReadWrite() {
            // FileMode.Open requires the file to exist; nothing is created here.
            return Task.Run(() => (Stream)System.IO.File.Open(Path, FileMode.Open, System.IO.FileAccess.ReadWrite));
        }

        public Task Rename(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            return Task.Run(() => {
                // The new name stays in the file's current directory. The collision handling
                // matches Move, and _path is updated afterwards so the object follows the renamed
                // file.
                string destinationPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), newName);
                if (collisionOption == CollisionOption.ReplaceExisting
                    && System.IO.File.Exists(destinationPath)) {
                    System.IO.File.Delete(destinationPath);
                }

                System.IO.File.Move(Path, destinationPath);
                _path = destinationPath;
            });
        }

        public override bool Equals(object obj) {
            return obj is IFile file && FileStorage.PathsAreEqual(file.Path, Path);
        }

        public override int GetHashCode() {
            return Name.GetHashCode();
        }

        internal static bool IsNotInitialized(DateTime dateTime) {
            return dateTime.Year <= 1601;
        }
    }

    internal class PlatformFolder : IFolder {
        private string _path;

        internal PlatformFolder(string path) {
            _path = path;
        }

        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// A deleted folder clears _path, and any later read of Path throws
        /// DirectoryNotFoundException.
        /// </summary>
        public string Path => _path ?? throw new DirectoryNotFoundException();

        public Task<bool> CheckExists() {
            return Task.Run(() => Directory.Exists(Path));
        }

        public Task<IFile> CreateFile(string desiredName, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            return Task.Run(() => {
                string combined = System.IO.Path.Combine(Path, desiredName);
                // ReplaceExisting truncates an existing file to zero bytes, and FailIfExists
                // throws. With OpenIfExists or any other option, an existing file skips creation
                // and a wrapper for it is returned. The stream from File.Create is disposed at
                // once so the file is not left open.
                if (collisionOption == CollisionOption.ReplaceExisting || !System.IO.File.Exists(combined)) {
                    System.IO.File.Create(combined).Dispose();
                } else if (collisionOption == CollisionOption.FailIfExists) {
                    throw new Exception(combined + " already exists");
                }

                return (IFile)new PlatformFile(combined);
            });
        }

        public Task<IFolder> CreateFolder(string desiredName, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            return Task.Run(() => {
                string combined = System.IO.Path.Combine(Path, desiredName);
                // OpenIfExists relies on CreateDirectory doing nothing for an existing directory,
                // and ReplaceExisting deletes the old directory with all its contents. Any option
                // outside these three creates nothing but still returns a wrapper.
                if (collisionOption == CollisionOption.OpenIfExists) {
                    Directory.CreateDirectory(combined);
                } else if (collisionOption == CollisionOption.ReplaceExisting) {
                    if (Directory.Exists(combined)) {
                        Directory.Delete(combined, true);
                    }
                    Directory.CreateDirectory(combined);
                } else if (collisionOption == CollisionOption.FailIfExists) {
                    if (Directory.Exists(combined)) {
                        throw new Exception(combined + " already exists");
                    }
                    Directory.CreateDirectory(combined);
                }

                return (IFolder)new PlatformFolder(combined);
            });
        }

        public Task Delete() {
            return Task.Run(() => {
                // Recursive, so the folder's files and subfolders are removed with it.
                Directory.Delete(Path, true);
                _path = null;
            });
        }

        public Task<IFile> GetFile(string name) {
            return Task.Run(() => {
                string path = System.IO.Path.Combine(Path, name);
                // A missing file gives null rather than a wrapper.
                return path == null || !System.IO.File.Exists(path) ? null : (IFile)new PlatformFile(path);
            });
        }

        public Task<IEnumerable<IFile>> GetFiles() {
            // The directory is listed inside the task, while the Select that wraps each path runs
            // lazily when the caller enumerates.
            return Task.Run(() => Directory.GetFiles(Path).Select(filePath => (IFile)new PlatformFile(filePath)));
        }

        public Task<IFolder> GetFolder(string name) {
            return Task.Run(() => {
                string path = System.IO.Path.Combine(Path, name);
                return path == null || !Directory.Exists(path) ? null : (IFolder)new PlatformFolder(path);
            });
        }

        public Task<IEnumerable<IFolder>> GetFolders() {
            return Task.Run(() => Directory.GetDirectories(Path).Select(folderPath => (IFolder)new PlatformFolder(folderPath)));
        }

        public Task<IFolder> GetParent() {
            return Task.Run(() => {
                // Creates a fresh storage object on each call only to learn the internal root. The
                // walk stops there by returning null, while folders outside that root, such as
                // external storage, keep returning their directory parent.
                IFolder rootFolder = FileStorage.Create().AppStorageRoot;
                return !FileStorage.PathsAreEqual(rootFolder.Path, Path) ? (IFolder)new PlatformFolder(System.IO.Path.GetDirectoryName(Path)) : null;
            });
        }

        public Task Rename(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists) {
            return Task.Run(() => {
                string destinationPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), newName);
                // Directory.Move fails when the target exists, so ReplaceExisting deletes the
                // whole target tree first. The path is then updated so the object follows the
                // renamed folder.
                if (collisionOption == CollisionOption.ReplaceExisting
                    && Directory.Exists(destinationPath)) {
                    Directory.Delete(destinationPath, true);
                }

                Directory.Move(Path, destinationPath);
                _path = destinationPath;
            });
        }

        public IObservable<IFile> Search(string pattern, IEnumerable<string> fileExtFilter = null) {
            return this.PlatformSearch(pattern, fileExtFilter);
        }

        public override bool Equals(object obj) {
            return obj is IFolder folder && FileStorage.PathsAreEqual(folder.Path, Path);
        }

        public override int GetHashCode() {
            return Name.GetHashCode();
        }
    }

    internal static class PlatformFolderEx {
        internal static IObservable<IFile> PlatformSearch(this IFolder folder, string pattern, IEnumerable<string> fileExtFilter = null) {
            // Only entries that begin with a dot count as extensions, so {"mp4", ".mp3"} keeps
            // just ".mp3". If none remain, the plain pattern search is used.
            string[] exts = fileExtFilter != null
                ? fileExtFilter.ToArray().Where(ext => ext.StartsWith(@".")).ToArray()
                : null;
            if (exts == null || exts.Length == 0) {
                // Observable.Start runs the lookup off the calling thread. Catch turns any
                // failure, such as a missing folder, into an empty or cut-short sequence instead
                // of an error.
                return Observable.Start(() => new DirectoryInfo(folder.Path).EnumerateFiles(pattern))
                    .SelectMany(files => files)
                    .Select(file => (IFile)new PlatformFile(file.FullName))
                    .Catch(Observable.Empty<IFile>());
            } else {
                // Each extension adds its own search with the pattern "{pattern}?{ext}": pattern
                // "*" with ".mp3" gives "*?.mp3", which matches "a.mp3". Results come in filter
                // order, one extension after another, and the directory is read while they are
                // flattened.
                return Observable.Start(() => exts.SelectMany(ext => new DirectoryInfo(folder.Path).EnumerateFiles($"{pattern}?{ext}")))
                    .SelectMany(files => files)
                    .Select(file => (IFile)new PlatformFile(file.FullName))
                    .Catch(Observable.Empty<IFile>());
            }
        }
    }
}
