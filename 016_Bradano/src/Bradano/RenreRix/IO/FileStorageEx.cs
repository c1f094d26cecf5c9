namespace Bradano.RenreRix.IO
{
    using System;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using Bradano.Meps.XPlat.IO;
    using Xamarin.Essentials.Interfaces;
    using CoreFileStorage = Bradano.RenreRix.Core.IO.FileStorage;

    /// <summary>Provides extension methods for <see cref="IFileStorage"/> instances.</summary>
    public static class FileStorageEx
    {
        /// <summary>
        /// The library's folder the user chose, while it is among the available locations; else the
        /// first available one. Local storage is the app's own storage root. Emits again when the
        /// available locations change.
        /// </summary>
        public static IObservable<IFolder> GetPreferredStorageLocation(this IFileStorage fileStorage, FileStorageLibrary library, IPreferences preferences)
        {
            if (library == FileStorageLibrary.LocalStorage)
            {
                return Observable.Return(fileStorage.AppStorageRoot);
            }

            return fileStorage.GetAvailableStorageLocations(library).Select(folders =>
            {
                var preferredPath = preferences.Get(GetPreferenceKey(library), (string)null);
                return folders.FirstOrDefault(folder => preferredPath != null && FileStorage.PathsAreEqual(folder.Path, preferredPath))
                    ?? folders.First();
            });
        }

        public static Task SetPreferredStorageLocation(this IFileStorage fileStorage, FileStorageLibrary library, IFolder folder, IPreferences preferences)
        {
            preferences.Set(GetPreferenceKey(library), folder.Path);
            return Task.CompletedTask;
        }

        private static string GetPreferenceKey(FileStorageLibrary library)
        {
            return library == FileStorageLibrary.Audio
                ? CoreFileStorage.PreferredAudioLibraryLocationKey
                : CoreFileStorage.PreferredVideoLibraryLocationKey;
        }
    }
}
