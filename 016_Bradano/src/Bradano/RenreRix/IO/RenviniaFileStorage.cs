namespace Bradano.RenreRix.IO
{
    using Microsoft.CodeAnalysis;

    using Bradano.Meps.XPlat.IO;

    /// <summary>
    /// Provides the locations of the RenreRix folders.
    /// </summary>
    public static partial class RenviniaFileStorage
    {
        /// <summary>
        /// Folder names are joined as relative segments by GetFolderPath, so they must stay free of
        /// path separators and keep these exact spellings to find existing content.
        /// </summary>
        public const string RenreRixFolderName = "RenreRix";

        public const string MediaFolderName = "Media";

        /// <summary>
        /// Public so other code can build paths under a pending folder that no property here
        /// exposes.
        /// </summary>
        public const string PendingFolderName = "Pending";

        private const string CatalogFolderName = "Catalog";

        private const string DataFolderName = "Data";

        private const string PublicationsFolderName = "Publications";

        private const string TempFolderName = "Temp";

        private const string TilesFolderName = "Tiles";

        private const string UserDataFolderName = "UserData";

        /// <summary>
        /// Paired with MediaFolderName, so the mediator store lives inside the media folder rather
        /// than under RenreRix.
        /// </summary>
        private const string LibraryFolderName = "Library";

        /// <summary>
        /// Every path here is resolved under the application data area; changing the PersonalFolder
        /// value moves all folders at once.
        /// </summary>
        private static readonly IFileStorage FileStorage =
            Bradano.Meps.XPlat.IO.FileStorage.GetInstance(typeof(RenviniaFileStorage), PersonalFolder.ApplicationData);

        /// <summary>
        /// Gets the path of the Android mediator store folder.
        /// </summary>
        public static string AndroidMediatorStorePath => GetFolderPath(MediaFolderName, LibraryFolderName);

        /// <summary>
        /// Gets the catalog folder path.
        /// </summary>
        public static string CatalogFolderPath => GetFolderPath(DataFolderName, CatalogFolderName);

        /// <summary>
        /// Gets the data folder path.
        /// </summary>
        public static string DataFolderPath => GetFolderPath(RenreRixFolderName, DataFolderName);

        /// <summary>
        /// Gets the media folder path.
        /// </summary>
        public static string MediaFolderPath => GetFolderPath(MediaFolderName);

        /// <summary>
        /// Gets the publications folder path.
        /// </summary>
        public static string PublicationsFolderPath => GetFolderPath(RenreRixFolderName, PublicationsFolderName);

        /// <summary>
        /// Gets the temporary files folder path.
        /// </summary>
        public static string TempFolderPath => GetFolderPath(RenreRixFolderName, TempFolderName);

        /// <summary>
        /// Gets the tiles folder path.
        /// </summary>
        public static string TilesFolderPath => GetFolderPath(TilesFolderName);

        /// <summary>
        /// Gets the user data folder path.
        /// </summary>
        public static string UserDataFolderPath => GetFolderPath(RenreRixFolderName, UserDataFolderName);
    }
}
