/*
 * Static entry point to file storage: every path and method forwards to the IFileStorage set as
 * TestInstance for the current async flow, or, when none is set, to the one the service locator
 * resolves. The constants hold folder names and preference keys, while the paths themselves come
 * from the chosen instance.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.IO
{
    public static class FileStorage
    {
        /// <summary>
        /// Folder names and preference keys only; nothing in this class joins them into paths.
        /// </summary>
        public const string CatalogFolderName = "Catalog";
        public const string DataFolderName = "Data";
        public const string MediaFolderName = "Media";
        public const string PendingFolderName = "Pending";
        public const string PublicationsFolderName = "Publications";
        public const string SideloadedFolderName = "Sideloaded";
        public const string UserDataFolderName = "UserData";
        public const string TempFolderName = "Temp";
        public const string RenreRixMediaFolderName = "RenreRix";
        public const string PreferredVideoLibraryLocationKey = "preferred_video_library_location";
        public const string PreferredAudioLibraryLocationKey = "preferred_audio_library_location";

        /// <summary>
        /// AsyncLocal keeps the override per async flow: a value set before starting work flows
        /// into it, parallel flows keep their own, and a value set inside an awaited async method
        /// does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<IFileStorage> _transientAsyncLocal = new AsyncLocal<IFileStorage>();
        public static IFileStorage TestInstance
        {
            get { return _transientAsyncLocal.Value; }
            set { _transientAsyncLocal.Value = value;}
        }

        public static string DataFolderPath
        {
            // E.g. with TestInstance null the path comes from DefaultInstance; setting a test
            // instance in the same flow switches the next read to it.
            get { return (TestInstance ?? DefaultInstance).DataFolderPath; }
        }

        public static string PublicationsFolderPath
        {
            get { return (TestInstance ?? DefaultInstance).PublicationsFolderPath; }
        }

        public static string MediaFolderPath
        {
            get { return (TestInstance ?? DefaultInstance).MediaFolderPath; }
        }

        public static string UserDataFolderPath
        {
            get { return (TestInstance ?? DefaultInstance).UserDataFolderPath; }
        }

        public static string TempFolderPath
        {
            get { return (TestInstance ?? DefaultInstance).TempFolderPath; }
        }

        public static bool IsTempFile(string path)
        {
            return (TestInstance ?? DefaultInstance).IsTempFile(path);
        }

        public static Task<IFolder> GetKnownFolderAsync(KnownFolder knownFolder)
        {
            return (TestInstance ?? DefaultInstance).GetKnownFolderAsync(knownFolder);
        }

        public static Task<IFolder> GetPreferredStorageLocationAsync(MediaLibrary mediaLibrary)
        {
            return (TestInstance ?? DefaultInstance).GetPreferredStorageLocationAsync(mediaLibrary);
        }

        public static Task SetPreferredStorageLocationAsync(MediaLibrary mediaLibrary, IFolder folder)
        {
            return (TestInstance ?? DefaultInstance).SetPreferredStorageLocationAsync(mediaLibrary, folder);
        }

        public static Task<IReadOnlyList<IFolder>> GetAvailableStorageLocationsAsync(MediaLibrary mediaLibrary)
        {
            return (TestInstance ?? DefaultInstance).GetAvailableStorageLocationsAsync(mediaLibrary);
        }

        public static Task<IFile> GetFileAsync(string path)
        {
            return (TestInstance ?? DefaultInstance).GetFileAsync(path);
        }

        public static Task<IFolder> GetFolderAsync(string path)
        {
            return (TestInstance ?? DefaultInstance).GetFolderAsync(path);
        }

        public static Task<long> CheckAvailableSpaceAsync(IFolder folder)
        {
            return (TestInstance ?? DefaultInstance).CheckAvailableSpaceAsync(folder);
        }

        /// <summary>
        /// Resolved from CommonServiceLocator on every access rather than stored, so each forwarded
        /// member asks the locator again.
        /// </summary>
        private static IFileStorage DefaultInstance
        {
            get { return CommonServiceLocator.ServiceLocator.Current.GetInstance<IFileStorage>(); }
        }
    }
}
