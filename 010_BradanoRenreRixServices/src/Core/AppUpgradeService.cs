/*
 * Runs one-off upgrade steps over local app data: SQL rewrites of stored paths and columns, a move
 * of a stored setting into a gatekeeper lock, and deletion or relocation of folders on disk. Each
 * database step finds the data folder through IFileStorage, gets the named file from
 * ISqliteDbManager and runs its statements on a read-write connection. The methods share no state
 * beyond the injected services, and none calls another, so the caller chooses which run and in
 * what order. The iOS-only steps return a completed task on other platforms and do their file work
 * on the thread pool.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Meps.JWPub;
using SQLite;
using Splat;
using Bradano.RenreRix.IO;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using Plugin.Settings.Abstractions;
using System.Reactive.Linq;
using Xamarin.Essentials;
using System.Reactive.Threading.Tasks;
using System.Reactive;

namespace Bradano.RenreRix.Services.Core
{
    public class AppUpgradeService : IAppUpgradeService, IEnableLogger, IGatekeeperClient
    {
        private readonly ISqliteDbManager _databaseProvider;
        private readonly ISettings _settings;
        private readonly IPublicationCollection _publicationCollection;
        private readonly IFileStorage _fileStorage;

        /// <summary>
        /// Any argument left null is resolved at construction time, from the service locator or,
        /// for the database manager, from SqliteDbManager.Current. Tests can pass their own
        /// instances instead.
        /// </summary>
        public AppUpgradeService(IPublicationCollection publicationCollection = null, ISqliteDbManager databaseProvider = null, ISettings settings = null, IFileStorage fileStorage = null)
        {
            _publicationCollection = publicationCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            _databaseProvider = databaseProvider ?? SqliteDbManager.Current;
            _settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            _fileStorage = fileStorage ?? ServiceLocator.Current.GetInstance<IFileStorage>();
        }


        /// <summary>
        /// Removes every occurrence of "/Library/" from Media.FilePath in media_collections.db, so
        /// "/Library/Media/a.mp4" becomes "Media/a.mp4". The using block disposes the connection
        /// first. The finally block then closes the database even when opening or updating throws.
        /// </summary>
        public async Task MigrateMediaCollectionFilePathsAsync()
        {
            var dataDirectory = await _fileStorage.GetFolder(RenviniaFileStorage.DataFolderPath).ConfigureAwait(false);
            var pathToDataFile = Path.Combine(dataDirectory.Path, "media_collections.db");
            var mediaCollection = await _databaseProvider.GetReadWriteAsync(pathToDataFile).ConfigureAwait(false);
            try
            {
                var connection = await mediaCollection.OpenReadWriteAsync().ConfigureAwait(false);
                using (connection)
                {
                    var pageIdentifierSubstring = "/Library/";
                    connection.Execute("UPDATE Media SET FilePath = replace(FilePath, '" + pageIdentifierSubstring + "', '')");
                }
            }
            finally
            {
                await mediaCollection.CloseAsync().ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Prepends "Publications/" to every Publication.DatabasePath in pub_collections.db, so
        /// "x.db" becomes "Publications/x.db". The update has no WHERE clause. A second run would
        /// therefore give "Publications/Publications/x.db".
        /// </summary>
        public async Task MigratePublicationCollectionFilePathsAsync()
        {
            var dataDirectory = await _fileStorage.GetFolder(RenviniaFileStorage.DataFolderPath).ConfigureAwait(false);
            var pathToDataFile = Path.Combine(dataDirectory.Path, "pub_collections.db");
            var pubCollection = await _databaseProvider.GetReadWriteAsync(pathToDataFile).ConfigureAwait(false);
            try
            {
                var connection = await pubCollection.OpenReadWriteAsync().ConfigureAwait(false);
                using (connection)
                {
                    var pageIdentifierSubstring = "Publications/";
                    connection.Execute("UPDATE Publication SET DatabasePath = '" + pageIdentifierSubstring + "' || DatabasePath");
                }
            }
            finally
            {
                await pubCollection.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A missing key reads as false, which locks the gate. A stored true unlocks it. The old
        /// key is removed afterwards, so the gatekeeper lock becomes the only place this choice is
        /// kept.
        /// </summary>
        public void MigrateDownloadOverCellularSetting()
        {
            var key = "permission_to_download_over_cellular";
            var isUnlocked = _settings.GetValueOrDefaultSafely(key, false);
            this.Gatekeeper().SetLock("download_over_cellular_gate_locked", !isUnlocked);
            _settings.Remove(key);
        }


        /// <summary>
        /// Opens every publication listed in the collection concurrently. It then writes each
        /// manifest's MepsBuildNumber into the Publication row matching its key symbol, language
        /// and issue tag. If any open throws, Task.WhenAll throws before the connection is opened,
        /// so no rows change.
        /// </summary>
        public async Task BackfillMepsBuildNumberAsync()
        {
            var dataDirectory = await _fileStorage.GetFolder(RenviniaFileStorage.DataFolderPath).ConfigureAwait(false);
            var pathToDataFile = Path.Combine(dataDirectory.Path, "pub_collections.db");
            var pubCollection = await _databaseProvider.GetReadWriteAsync(pathToDataFile).ConfigureAwait(false);

            var cards = await _publicationCollection.GetPublicationCardsAsync().ConfigureAwait(false);
            var operations = cards.Select((card) => _publicationCollection.OpenPublicationAsync(card.PublicationKey));
            var pubs = await Task.WhenAll(operations).ConfigureAwait(false);
            var connection = await pubCollection.OpenReadWriteAsync().ConfigureAwait(false);
            using (connection)
            {
                // Opens that yield null are skipped. Values are bound through ? placeholders in
                // the same order as the WHERE columns.
                foreach (var pub in pubs.Where((x) => x != null))
                {
                    connection.Execute(
                        "UPDATE Publication SET MepsBuildNumber=? WHERE KeySymbol=? AND LanguageIndex=? AND IssueTagNumber=?;",
                        pub.Manifest.MepsBuildNumber,
                        pub.PublicationKey.KeySymbol,
                        pub.PublicationKey.MepsLanguage,
                        pub.PublicationKey.IssueTagNumber
                    );
                }
            }
        }


        /// <summary>
        /// Sets Track to -1 on MediaKey rows whose Track is 0 and whose KeySymbol is in the list
        /// below. Rows with any other symbol or track value are left as they are.
        /// </summary>
        public async Task CorrectTrackZeroesWhichShouldBeNegativeOnesAsync()
        {
            var dataDirectory = await _fileStorage.GetFolder(RenviniaFileStorage.DataFolderPath).ConfigureAwait(false);
            var pathToDataFile = Path.Combine(dataDirectory.Path, "media_collections.db");
            var mediaCollection = await _databaseProvider.GetReadWriteAsync(pathToDataFile).ConfigureAwait(false);
            var connection = await mediaCollection.OpenReadWriteAsync().ConfigureAwait(false);

            // Each entry carries its own SQL quotes. Joining with ", " then gives a ready IN list
            // such as 'bcs', 'bhat', ….
            var affectedPublications = new[] { 
                "'bcs'",
                "'bhat'",
                "'ciw'",
                "'cpw'",
                "'edj'",
                "'irn'",
                "'ivas'",
                "'ivss'",

                "'ivfa1'",
                "'ivfa2'",
                "'ivtg'",
                "'ivjwo'",

                "'ivno'",
                "'ivnwf'",
                "'ivtng'",

                "'icm'",
                "'jdp'",
                "'ojs'",
                "'tiy'",
                "'whbs'",
                "'whkh'",
            };
            using (connection)
            {
                connection.Execute(
                    $"UPDATE MediaKey SET Track=-1 WHERE Track=0 AND KeySymbol IN({string.Join(", ", affectedPublications)});"
                );
            }
        }

        /// <summary>
        /// On iOS, deletes the files directly inside Documents/Inbox. Subfolders and the Inbox
        /// folder itself are kept. If the folder does not exist, nothing happens.
        /// </summary>
        public Task CleanUpiOSDocumentsInboxAsync()
        {
            if (DeviceInfo.Platform != DevicePlatform.iOS)
            {
                return Task.CompletedTask;
            }

            return Task.Run(() =>
            {
                #pragma warning disable CA1416 // Validate platform compatibility
                var pathToInbox = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Inbox");
                if (System.IO.Directory.Exists(pathToInbox))
                {
                    foreach (var file in System.IO.Directory.GetFiles(pathToInbox))
                    {
                        System.IO.File.Delete(file);
                    }
                }
                #pragma warning restore CA1416
            });
        }

        public Task MoveFoldersOutOfDocumentsiOS()
        {
            if (DeviceInfo.Platform != DevicePlatform.iOS)
            {
                return Task.CompletedTask;
            }

            // First removes Documents/Temp recursively. It then moves the top-level files of the
            // origin folder into TilesFolderPath and deletes the origin recursively.
            return Task.Run(() => 
            {
                #pragma warning disable CA1416 // Validate platform compatibility
                var tempPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Temp");
                if (tempPath != null && System.IO.Directory.Exists(tempPath))
                {
                    System.IO.Directory.Delete(tempPath, true);
                }

                // CreateDirectory returns the existing folder or creates an empty one, so the
                // GetFiles call below always has a folder to read.
                var origin = System.IO.Directory.CreateDirectory(Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                    Path.GetDirectoryName(RenviniaFileStorage.TilesFolderPath)
                ));

                if (origin == null)
                {
                    return;
                }

                var destination = System.IO.Directory.CreateDirectory(RenviniaFileStorage.TilesFolderPath);
                var filesAlreadyInDestDir = destination.GetFiles();
                // Files whose name already exists in the destination are not moved. They are
                // removed together with the origin at the end, as are any subfolders.
                var filesToMove = origin.GetFiles().Where(src =>
                    !filesAlreadyInDestDir.Any(dest =>
                        src.Name == dest.Name
                    )
                );
                foreach (var file in filesToMove)
                {
                    file.MoveTo(Path.Combine(destination.FullName, file.Name));
                }
                origin.Delete(true);
                #pragma warning restore CA1416
            });
        }


        /// <summary>
        /// Deletes the ImageLoaderCache folder next to the data folder on the Rx default scheduler.
        /// Catch replaces any exception, including a missing folder, with a single Unit. The
        /// returned task therefore always completes successfully.
        /// </summary>
        public Task DeleteOutdatedImageCache()
        {
            return Observable
                .Start(() =>
                {
                    System.IO.Directory.Delete(Path.Combine(RenviniaFileStorage.DataFolderPath, "..", "ImageLoaderCache"), true);
                })
                .Catch(Observable.Return(Unit.Default))
                .ToTask();
        }
    }
}
