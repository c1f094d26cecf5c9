namespace Bradano.RenreRix.IO
{
    using System.IO;

    public static partial class RenviniaFileStorage
    {
        /// <summary>
        /// Joins the segments under the application data folder; the folder is made if missing, so
        /// every caller can open or list it at once.
        /// </summary>
        public static string GetFolderPath(params string[] segments)
        {
            return Directory.CreateDirectory(Path.Combine(FileStorage.AppStorageRoot.Path, Path.Combine(segments))).FullName;
        }

        /// <summary>
        /// True for files in the temporary folder and in the pending folders that downloads and
        /// imports are staged in.
        /// </summary>
        public static bool IsTempFile(string path)
        {
            return path.StartsWith(TempFolderPath + Path.DirectorySeparatorChar)
                || path.StartsWith(Path.Combine(PublicationsFolderPath, PendingFolderName) + Path.DirectorySeparatorChar)
                || path.StartsWith(Path.Combine(MediaFolderPath, PendingFolderName) + Path.DirectorySeparatorChar);
        }
    }
}
