/*
 * Manages the app's folders under the external files directory and picks where the video and audio
 * libraries are stored; the class is also a broadcast receiver for media mount, eject and removal.
 * Data, UserData and Temp are created in the constructor, while Catalog, Media and Publications
 * are created on first request through AsyncLazy. The writable storage roots for each library come
 * from the Android external-files APIs and are kept in a static cache shared by all instances;
 * OnReceive and the selection of an unknown folder clear that cache. Preferred locations are
 * stored as paths in settings, checked against those roots, and fall back to the first root.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.Content;
using AndroidX.Core.Content.PM;
using CommonServiceLocator;
using Java.IO;
using Plugin.Settings.Abstractions;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.Core.Async;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Core.IO;

namespace Bradano.RenreRix.Droid.Core.IO
{
    /// <summary>
    /// The intent filter with the file scheme makes the system call OnReceive when a storage volume
    /// is mounted, ejected or removed.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
    [IntentFilter(new[] {
        Intent.ActionMediaRemoved,
        Intent.ActionMediaEject,
        Intent.ActionMediaMounted }, DataScheme = "file")]
    public sealed class FileStorageAndroid :
        BroadcastReceiver,
        IFileStorage,
        IEnableLogger
    {
        private readonly ISettings _appSettings;
        private readonly AsyncLazy<IFolder> _catalogFolderLazy;
        private readonly AsyncLazy<IFolder> _mediaFolderLazy;
        private readonly AsyncLazy<IFolder> _publicationsFolderLazy;
        private readonly string _externalFilesDirPath;
        // The cache is static, so a clear triggered by the receiver instance affects lookups made
        // through every other instance. Each entry holds the writable roots for one library;
        // entries are added only with TryAdd, so the first stored list stays until the cache is
        // cleared.
        private static readonly ConcurrentDictionary<MediaLibrary, IReadOnlyList<Java.IO.File>> _cachedAvailableStorageRoots
            = new ConcurrentDictionary<MediaLibrary, IReadOnlyList<Java.IO.File>>();

        // The system needs this parameterless constructor to create the receiver; settings are
        // then resolved through the service locator.
        public FileStorageAndroid()
            : this(null)
        {
        }

        public FileStorageAndroid(ISettings appSettings = null)
        {
            // Every path this class builds is rooted here, and the root is read once, so all
            // folder properties stay fixed for the instance's lifetime.
            _externalFilesDirPath = Application.Context.GetExternalFilesDir(null).ToString();

            _appSettings = appSettings ?? ServiceLocator.Current.GetInstance<ISettings>();
            // Mkdir creates only the last level and returns false when the folder already exists,
            // so repeating these calls on each construction changes nothing.
            new Java.IO.File(DataFolderPath).Mkdir();
            new Java.IO.File(UserDataFolderPath).Mkdir();
            new Java.IO.File(TempFolderPath).Mkdir();

            _catalogFolderLazy = new AsyncLazy<IFolder>(() =>
                {
                    var catalogFolderPath = Path.Combine(_externalFilesDirPath, "Catalog");
                    new Java.IO.File(catalogFolderPath).Mkdir();
                    return new FolderAndroid(catalogFolderPath);
                });

            _mediaFolderLazy = new AsyncLazy<IFolder>(() =>
                {
                    // Mkdirs creates Media and its Pending subfolder together; IsTempFile treats
                    // anything under Pending as temporary.
                    new Java.IO.File(Path.Combine(MediaFolderPath, "Pending")).Mkdirs();
                    return new FolderAndroid(MediaFolderPath);
                });

            _publicationsFolderLazy = new AsyncLazy<IFolder>(() =>
                {
                    new Java.IO.File(Path.Combine(PublicationsFolderPath, "Pending")).Mkdirs();
                    return new FolderAndroid(PublicationsFolderPath);
                });
        }

        public string DataFolderPath => Path.Combine(_externalFilesDirPath, "Data");

        public string PublicationsFolderPath => Path.Combine(_externalFilesDirPath, "Publications");

        public string MediaFolderPath => Path.Combine(_externalFilesDirPath, "Media");

        public string UserDataFolderPath => Path.Combine(_externalFilesDirPath, "UserData");

        public string TempFolderPath => Path.Combine(_externalFilesDirPath, "Temp");

        public bool IsTempFile(string path)
        {
            Validation.Requires.NotNullOrWhiteSpace(path, "path");

            // These are plain prefix checks: a path is temporary if it lies under Temp, the app
            // cache directory, or a Pending folder of Publications or Media. Example:
            // <root>/Media/Pending/x.mp4 returns true, and <root>/Media/x.mp4 returns false.
            if (path.StartsWith(TempFolderPath))
            {
                return true;
            }

            var cacheDirPath = Application.Context.CacheDir?.AbsolutePath;
            if (cacheDirPath != null && path.StartsWith(cacheDirPath))
            {
                return true;
            }

            if (path.StartsWith(Path.Combine(PublicationsFolderPath, "Pending")))
            {
                return true;
            }

            return path.StartsWith(Path.Combine(MediaFolderPath, "Pending"));
        }

        public override void OnReceive(Context context, Intent intent)
        {
            // Any storage change drops every cached root list, so the next lookup queries the
            // mounted volumes again.
            _cachedAvailableStorageRoots.Clear();
        }

        public async Task<IFolder> GetKnownFolderAsync(KnownFolder knownFolder)
        {
            switch (knownFolder)
            {
                case KnownFolder.Catalog:
                    // Awaiting an AsyncLazy runs its factory once and hands the same folder object
                    // to every caller. Data, UserData and Temp, created in the constructor, get a
                    // new FolderAndroid on each call.
                    return await _catalogFolderLazy;
                case KnownFolder.Data:
                    return new FolderAndroid(DataFolderPath);
                case KnownFolder.Media:
                    return await _mediaFolderLazy;
                case KnownFolder.Publications:
                    return await _publicationsFolderLazy;
                case KnownFolder.UserData:
                    return new FolderAndroid(UserDataFolderPath);
                case KnownFolder.Temp:
                    return new FolderAndroid(TempFolderPath);
                default:
                    throw new ArgumentOutOfRangeException(nameof(knownFolder));
            }
        }

        public Task<IFolder> GetPreferredStorageLocationAsync(MediaLibrary mediaLibrary)
        {
            // Any library other than Videos reads the audio key.
            var settingsKey = mediaLibrary == MediaLibrary.Videos
                ? "preferred_video_library_location"
                : "preferred_audio_library_location";

            var mediaLibraryPath = _appSettings.GetValueOrDefaultSafely<string>(settingsKey);

            // A blank or missing setting, or a path that DiscoverStorageLocation can't resolve,
            // falls back to the RenreRix folder of the first writable root.
            if (!string.IsNullOrWhiteSpace(mediaLibraryPath))
            {
                var discoveredMediaLocation = DiscoverStorageLocation(mediaLibrary, mediaLibraryPath);
                if (discoveredMediaLocation != null)
                {
                    return Task.FromResult((IFolder)new FolderAndroid(discoveredMediaLocation.Path));
                }
            }

            return Task.FromResult((IFolder)new FolderAndroid(GetFallbackStorageLocation(mediaLibrary).Path));
        }

        public Task SetPreferredStorageLocationAsync(MediaLibrary mediaLibrary, IFolder folder)
        {
            Validation.Requires.NotNull(folder, nameof(folder));

            // Only a folder that DiscoverStorageLocation resolves is saved, and the saved path may
            // be the resolved or reinitialized one rather than the path passed in.
            var mediaLibraryFolder = DiscoverStorageLocation(mediaLibrary, folder.Path);
            if (mediaLibraryFolder != null)
            {
                var settingsKey = mediaLibrary == MediaLibrary.Videos
                    ? "preferred_video_library_location"
                    : "preferred_audio_library_location";

                _appSettings.AddOrUpdateValue(settingsKey, mediaLibraryFolder.Path);
            }
            else
            {
                // user selected an unknown folder
                _cachedAvailableStorageRoots.Clear();
            }

            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<IFolder>> GetAvailableStorageLocationsAsync(MediaLibrary mediaLibrary)
        {
            if (!_cachedAvailableStorageRoots.TryGetValue(mediaLibrary, out var availableFolders))
            {
                availableFolders = CacheAndGetMediaLibraryFolders(mediaLibrary);
            }

            // Each root is reported with the RenreRix subfolder appended, without creating it.
            // Example: <root>/Movies becomes <root>/Movies/RenreRix.
            var foldersWithSubFolder = availableFolders.Select(folder => new FolderAndroid(Path.Combine(folder.Path, "RenreRix"))).ToList();
            return Task.FromResult<IReadOnlyList<IFolder>>(foldersWithSubFolder);
        }

        public async Task<IFile> GetFileAsync(string path)
        {
            Validation.Requires.NotNullOrWhiteSpace(path, nameof(path));

            var file = new FileAndroid(path);
            // Returns null instead of throwing when nothing exists at the path, or when the path
            // is a directory.
            return await file.GetExistsAsync().ConfigureAwait(false) ? file : null;
        }

        public async Task<IFolder> GetFolderAsync(string path)
        {
            Validation.Requires.NotNullOrWhiteSpace(path, nameof(path));

            var folder = new FolderAndroid(path);
            return await folder.GetExistsAsync().ConfigureAwait(false) ? folder : null;
        }

        public Task<long> CheckAvailableSpaceAsync(IFolder folderOnVolume)
        {
            Validation.Requires.NotNull(folderOnVolume, nameof(folderOnVolume));

            try
            {
                // FreeSpace is the number of unallocated bytes on the volume that holds the path;
                // Java reports 0 for a nonexistent path. Any exception is logged and rethrown
                // unchanged.
                return Task.FromResult(new Java.IO.File(folderOnVolume.Path).FreeSpace);
            }
            catch (Exception ex)
            {
                this.Log().Error("Error attempting to retrieve free space for " + folderOnVolume.Path, ex);
                throw;
            }
        }

        // Appends the "RenreRix" subfolder unless the path already ends with it, creating it when
        // missing.
        private Java.IO.File InitializeMediaFolder(Java.IO.File mediaFolder)
        {
            // make sure the folder ends with the app's own subfolder
            if (!(mediaFolder.Path.Split(Path.DirectorySeparatorChar).LastOrDefault()?.Equals("RenreRix") ?? false))
            {
                // Example: <root>/Movies becomes <root>/Movies/RenreRix. A path whose last segment
                // is exactly RenreRix (case-sensitive) is returned as given, without being
                // created.
                var mediaFolderPath = Path.Combine(mediaFolder.Path, "RenreRix");

                mediaFolder = new Java.IO.File(mediaFolderPath);

                if (!mediaFolder.Exists())
                {
                    new Java.IO.File(mediaFolderPath).Mkdir();
                }
            }

            return mediaFolder;
        }

        private IReadOnlyList<Java.IO.File> CacheAndGetMediaLibraryFolders(MediaLibrary mediaLibrary)
        {
            string folderType;
            switch (mediaLibrary)
            {
                case MediaLibrary.Videos:
                    folderType = Android.OS.Environment.DirectoryMovies;
                    break;
                case MediaLibrary.Audio:
                    folderType = Android.OS.Environment.DirectoryMusic;
                    break;
                default:
                    throw new InvalidOperationException($"Unknown {nameof(MediaLibrary)}: {mediaLibrary}");
            }

            var folders = new List<Java.IO.File>();
            // From KitKat on, GetExternalFilesDirs returns one directory per storage volume with
            // primary storage first. Older devices go through ContextCompat, and if that throws,
            // only the primary directory is used.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
            {
                folders.AddRange(Application.Context.GetExternalFilesDirs(folderType));
            }
            else
            {
                try
                {
                    folders.AddRange(ContextCompat.GetExternalFilesDirs(Application.Context, folderType));
                }
                catch (Exception ex)
                {
                    this.Log().Debug("Something went wrong locating external file directories on a pre-Kitkat device.", ex);
                    var dir = Application.Context.GetExternalFilesDir(folderType);
                    if (dir != null)
                    {
                        folders.Add(dir);
                    }
                }
            }

            // Entries are null for volumes that aren't available, so nulls and non-writable
            // folders are dropped before caching. An empty list is cached as well.
            var definedFolders = folders.Where(f => f != null && f.CanWrite()).ToList();
            _cachedAvailableStorageRoots.TryAdd(mediaLibrary, definedFolders);
            return definedFolders;
        }

        private Java.IO.File DiscoverStorageLocation(MediaLibrary mediaLibrary, string path)
        {
            // An existing path is returned unchanged. A missing path whose parent exists is
            // matched against the cached roots by substring and rebuilt as that root's RenreRix
            // folder; with no match, the missing path itself is returned. A missing path whose
            // parent is also gone falls back to the first root.
            var mediaRootFolder = new Java.IO.File(path);
            if (!mediaRootFolder.Exists())
            {
                if (mediaRootFolder.ParentFile.Exists())
                {
                    this.Log().Warn(mediaLibrary + " storage location \"" + path + "\" does not exist.");

                    // attempt to reinitialize the storage location
                    if (!_cachedAvailableStorageRoots.TryGetValue(mediaLibrary, out var folders))
                    {
                        folders = CacheAndGetMediaLibraryFolders(mediaLibrary);
                    }

                    var knownRoot = folders.FirstOrDefault(root => path.Contains(root.Path));
                    if (knownRoot != null)
                    {
                        this.Log().Info("Reinitialized storage location.");
                        return InitializeMediaFolder(knownRoot);
                    }
                }
                else
                {
                    this.Log().Warn(mediaLibrary + " storage location \"" + path + "\" does not exist. Attempting to fallback to device storage.");

                    this.Log().Info($"{mediaLibrary} storage location was reinitialized on device storage.");
                    return GetFallbackStorageLocation(mediaLibrary);
                }
            }

            return mediaRootFolder;
        }

        private Java.IO.File GetFallbackStorageLocation(MediaLibrary mediaLibrary)
        {
            if (!_cachedAvailableStorageRoots.TryGetValue(mediaLibrary, out var folders))
            {
                folders = CacheAndGetMediaLibraryFolders(mediaLibrary);
            }

            // Takes the first writable root; with an empty list the index throws
            // ArgumentOutOfRangeException.
            return new Java.IO.File(InitializeMediaFolder(folders[0]).Path);
        }
    }
}
