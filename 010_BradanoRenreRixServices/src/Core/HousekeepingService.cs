/*
 * Migrates installed videos with the key symbol wsb from track 0 to track 1 in the media
 * collection database, using the catalog database as the source of new titles. At construction it
 * starts a check that runs at most once per install, tracked by a boolean setting. The check drops
 * old videos whose language already has a track 1 copy and rewrites titles, download URLs and file
 * paths for the rest. Finally it renames the files on disk. If the catalog has no track 1 assets
 * yet, the check is retried after each successful catalog update until the setting is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Services.Catalog;
using Plugin.Settings.Abstractions;
using SQLite;
using Splat;
using Validation;
using Bradano.Meps.XPlat.Sqlite;
using System.Reactive.Concurrency;

namespace Bradano.RenreRix.Services.Core
{
    public class HousekeepingService : IEnableLogger
    {
        /// <summary>
        /// Settings key for the completion flag. Once it holds true, the startup check returns at
        /// once and the catalog-update pipeline filters out every notification.
        /// </summary>
        internal const string WsbCheckRenameCompletedKey = "wsb_rename_check_completed";

        /// <summary>
        /// Any dependency left null is resolved from the service locator or the default database
        /// manager. Passing false for scheduleTasksAtStart skips the automatic check, so
        /// CheckRenameInstalledWsbAsync must then be called directly.
        /// </summary>
        public HousekeepingService(
            ICatalogService catalogService = null,
            ISqliteDbManager databaseProvider = null,
            ISettings appSettings = null,
            bool scheduleTasksAtStart = true)
        {
            catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            databaseProvider = databaseProvider ?? SqliteDbManager.Current;
            appSettings = appSettings ?? ServiceLocator.Current.GetInstance<ISettings>();

            if (scheduleTasksAtStart)
            {
                // The task is not awaited, so the constructor returns before the check finishes.
                // The continuation runs only on a fault and logs the inner exception, falling back
                // to the AggregateException itself.
                ScheduleWsbCheckRenameAsync(catalogService, databaseProvider, appSettings)
                    .ContinueWith(t =>
                    {
                        this.Log().Error("Error encountered in wsb check rename", t.Exception?.InnerException ?? t.Exception);
                    }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Returns true when the migration is finished and the flag has been set, or false when it
        /// should be retried later. Returning false covers a catalog with no track 1 assets or a
        /// SQLiteException in either database step.
        /// </summary>
        internal async Task<bool> CheckRenameInstalledWsbAsync(
            IWritableSqliteDb catalogDatabase, 
            IWritableSqliteDb mediaCollectionDatabase,
            ISettings appSettings)
        {
            Requires.NotNull(catalogDatabase, nameof(catalogDatabase));
            Requires.NotNull(mediaCollectionDatabase, nameof(mediaCollectionDatabase));
            Requires.NotNull(appSettings, nameof(appSettings));

            // Only continue if catalog has videos in new track
            var catalogHasNewWsbVideos = GetCatalogHasNewWsbVideos(catalogDatabase);
            // The flag is left unset here so that a later catalog update can retry.
            if (!catalogHasNewWsbVideos)
            {
                return false;
            }

            // Get Installed Wsb Videos
            var installedWsbVideoDtos = GetInstalledWsbVideoDtos(mediaCollectionDatabase);

            // Get old ones
            var installedOldWsbVideos = installedWsbVideoDtos.Where(q => q.Track == 0).ToList();

            // If we have no old ones installed, we obviously don't have to anything but mark this as completed and exit
            if (installedOldWsbVideos.Count == 0)
            {
                // With no track 0 videos there is nothing to uninstall or rename. This includes an
                // empty install list.
                appSettings.AddOrUpdateValue(WsbCheckRenameCompletedKey, true);
                return true;
            }

            // Find which of these new wsb lang matches on old wsb lang.  Remove the old ones, e.g. if moved to new track:
            var newWsbLanguages = installedWsbVideoDtos.Where(q => q.Track == 1).Select(q => q.MepsLanguage);
            var oldWsbLanguages = installedWsbVideoDtos.Where(q => q.Track == 0).Select(q => q.MepsLanguage);
            // For example, old videos in languages 0 and 3 and a new video in language 0 give { 0
            // }. The old language 0 video is removed, and the old language 3 video is migrated
            // below.
            var langsIntersecting = oldWsbLanguages.Intersect(newWsbLanguages).ToArray();
            if (langsIntersecting.Length > 0)
            {
                var oldWsbVideosThatCanBeUninstalled = installedWsbVideoDtos.Where(q => 
                    q.Track == 0 && langsIntersecting.Contains(q.MepsLanguage)).ToList();

                // Uninstall the old ones
                try
                {
                    await UninstallOldWsbsAsync(mediaCollectionDatabase, oldWsbVideosThatCanBeUninstalled).ConfigureAwait(false);
                }
                catch (SQLiteException)
                {
                    return false;
                }

                // Remove uninstalled from installed list so we don't check for rename on them
                if (oldWsbVideosThatCanBeUninstalled.Count == installedOldWsbVideos.Count)
                {
                    // Every old video had a track 1 replacement, so no renaming remains and the
                    // method completes early.
                    appSettings.AddOrUpdateValue(WsbCheckRenameCompletedKey, true);
                    return true;
                }

                // Matching is by MediaKeyId. The list still holds both the remaining track 0
                // videos and the already-installed track 1 videos, and all of them go through the
                // updates below.
                installedWsbVideoDtos.RemoveAll(dto =>
                    oldWsbVideosThatCanBeUninstalled.Any(uninstalled =>
                        dto.MediaKeyId == uninstalled.MediaKeyId));
            }

            // Get data for titles
            CorrectWsbTitlesInDtos(catalogDatabase, installedWsbVideoDtos);

            // Update media collection database
            try
            {
                // A SQLiteException here has already been rolled back inside the call, so
                // returning false leaves the flag unset for a retry.
                await UpdateTrackTitleAndUrlsAsync(mediaCollectionDatabase, installedWsbVideoDtos).ConfigureAwait(false);
            }
            catch (SQLiteException)
            {
                return false;
            }

            // We have completed successfully now, so mark it
            appSettings.AddOrUpdateValue(WsbCheckRenameCompletedKey, true);

            // Rename on disk
            foreach (var videoFileDto in installedWsbVideoDtos)
            {
                // Each file is handled on its own. A failure is logged and the loop moves on. The
                // flag is already true, so a failed rename is not attempted again on a later
                // start.
                try
                {
                    var t = videoFileDto.FilePath;
                    // For example, ".../wsb_E_r720P.mp4" becomes ".../wsb_E_01_r720P.mp4". A path
                    // already containing "wsb_E_01_r720P" does not match the pattern and is
                    // returned unchanged.
                    var correctedPath = CorrectTrackInWsbFilePath(t);

                    var file = await FileStorage.GetFileAsync(t).ConfigureAwait(false);
                    // A file missing on disk keeps its old FilePath in the database.
                    if (file == null)
                    {
                        continue;
                    }

                    // RenameAsync takes only the new file name, so the directory part is stripped.
                    // The full corrected path is then stored in the row.
                    await file.RenameAsync(Path.GetFileName(correctedPath)).ConfigureAwait(false);

                    // The row is updated only after the rename succeeds, so the stored path and
                    // the disk stay in step for this file.
                    using var writableDb = await mediaCollectionDatabase.OpenReadWriteAsync().ConfigureAwait(false);
                    writableDb.Execute(
                        "UPDATE Media SET FilePath=? WHERE MediaKeyId=?;", 
                        correctedPath,
                        videoFileDto.MediaKeyId);
                }
                catch (Exception ex)
                {
                    this.Log().Error(
                        "Error attempting to rename an old wsb. Not fatal.", 
                        ex);
                }
            }

            return true;
        }

        /// <summary>
        /// Looks in the Production folder under the documents library and picks the .db file whose
        /// name sorts last in descending order. It returns null if the folder has no .db file.
        /// </summary>
        private static async Task<IFile> FindCatalogDatabaseFileAsync()
        {
            var prodFolder = await FileStorage.GetKnownFolderAsync(KnownFolder.DocumentsLibrary).ConfigureAwait(false);
            var catalogFolder = await prodFolder.GetFolderAsync(CatalogType.Production.ToString()).ConfigureAwait(false);
            var catalogFiles = await catalogFolder.GetFilesAsync().ConfigureAwait(false);
            var potentialDbFiles = catalogFiles.OrderByDescending(f => f.Name);
            var catalogDatabaseFile = potentialDbFiles?.FirstOrDefault(f => Path.GetExtension(f.Name) == ".db");
            return catalogDatabaseFile;
        }

        /// <summary>
        /// Resolves the fixed media_collections.db path in the data folder. The result may be null
        /// when the file does not exist, which the scheduler treats as having nothing to migrate.
        /// </summary>
        private static Task<IFile> FindMediaCollectionDatabaseFileAsync()
        {
            var mediaCollectionsPath = Path.Combine(FileStorage.DataFolderPath, 
                "media_collections.db");
            return FileStorage.GetFileAsync(mediaCollectionsPath);
        }

        private static bool GetCatalogHasNewWsbVideos(IReadableSqliteDb catalogDatabase)
        {
            using var catalogReadDb = catalogDatabase.OpenRead();
            var query = @"SELECT EXISTS(
                    SELECT 1 FROM MediaAsset ma 
                    INNER JOIN Publication p ON p.Id=ma.PublicationId 
                    WHERE p.KeySymbol='wsb' AND ma.Track=1 LIMIT 1);";
            // EXISTS yields 1 or 0, so the comparison gives a plain boolean.
            var catalogHasNewWsbVideos = catalogReadDb.ExecuteScalar<int>(query) == 1;
            return catalogHasNewWsbVideos;
        }

        /// <summary>
        /// Columns are mapped by name onto MediaCollectionDto. The returned list is mutable, which
        /// lets the caller remove uninstalled entries from it.
        /// </summary>
        private static List<MediaCollectionDto> GetInstalledWsbVideoDtos(IReadableSqliteDb mediaCollectionDatabase)
        {
            using var mediaCollectionReadDb = mediaCollectionDatabase.OpenRead();
            var installedWsbVideoDtos = mediaCollectionReadDb.Query<MediaCollectionDto>(
                @"SELECT mk.MepsLanguage, mk.MediaKeyId, mk.Track, m.Title, m.DownloadUrl, m.FilePath 
                    FROM MediaKey mk 
                    INNER JOIN Media m ON m.MediaKeyId=mk.MediaKeyId 
                    WHERE mk.KeySymbol='wsb';");
            return installedWsbVideoDtos;
        }

        /// <summary>
        /// Deletes the given videos first from the database and then from disk. A SQLiteException
        /// is logged, rolled back and rethrown to the caller.
        /// </summary>
        private static async Task UninstallOldWsbsAsync(
            IWritableSqliteDb mediaCollectionDatabase, 
            List<MediaCollectionDto> oldWsbDtos)
        {
            // Delete from media collection db
            var idsToUninstall = string.Join(",", oldWsbDtos.Select(dto => dto.MediaKeyId)) ?? "";

            // Media rows are deleted before their MediaKey rows within one transaction, so either
            // both deletes are committed or neither is.
            using (var writableDb = await mediaCollectionDatabase.OpenReadWriteAsync().ConfigureAwait(false))
            {
                writableDb.BeginTransaction();

                try
                {
                    writableDb.Execute(
                        "DELETE FROM Media WHERE MediaKeyId IN (" + idsToUninstall + ");");
                    writableDb.Execute(
                        "DELETE FROM MediaKey WHERE MediaKeyId IN (" + idsToUninstall + ");");
                }
                catch (SQLiteException sqle)
                {
                    LogHost.Default.Error(
                        "Error attempting to uninstall old wsb assets from media collection", 
                        sqle);
                    writableDb.Rollback();
                    throw;
                }

                // Disk deletion happens only after the commit, so files are not removed when the
                // database step fails.
                writableDb.Commit();
            }

            // Delete from Disk
            var uninstallFileTasks = oldWsbDtos.Select(dto => FileStorage.GetFileAsync(dto.FilePath));
            var uninstallFiles = await Task.WhenAll(uninstallFileTasks)
                .ConfigureAwait(false);
            // Errors from deleting files are ignored, so the database commit stands even if a file
            // stays on disk.
            try
            {
                await Task.WhenAll(uninstallFiles
                    .Where(f => f != null)
                    .Select(f => f.DeleteAsync()))
                    .ConfigureAwait(false);
            }
            catch { }
        }

        private static void CorrectWsbTitlesInDtos(
            IReadableSqliteDb catalogDatabase, 
            List<MediaCollectionDto> installedWsbVideos)
        {
            // Compile list of installed wsb langs and get new titles for them from catalog
            var langs = $"({string.Join(",", installedWsbVideos.Select(dto => dto.MepsLanguage))})";
            // The language list is built as, for example, "(0,3)" for installed languages 0 and 3.
            // Only track 1 wsb assets in those languages are returned. Videos with no matching
            // asset keep their current title.
            var catalogNewWsbQuery = $@"
                SELECT ma.MepsLanguageId, ma.Title 
                FROM MediaAsset ma 
                INNER JOIN Publication p ON p.Id=ma.PublicationId 
                WHERE p.KeySymbol='wsb' AND ma.Track=1 AND p.MepsLanguageId IN {langs};";

            using var catalogReadDb = catalogDatabase.OpenRead();
            foreach (var dto in catalogReadDb.Query<CatalogMediaAssetDto>(catalogNewWsbQuery))
            {
                // The IN filter only returns installed languages. If one language has several
                // installed videos, each of them gets the new title.
                foreach (var installed in installedWsbVideos.Where(q => q.MepsLanguage == dto.MepsLanguageId))
                {
                    installed.Title = dto.Title;
                }
            }
        }

        /// <summary>
        /// Applies the track, title and URL changes in one transaction. On a SQLiteException it
        /// logs, rolls back and rethrows.
        /// </summary>
        private static async Task UpdateTrackTitleAndUrlsAsync(
            IWritableSqliteDb mediaCollectionDatabase, 
            List<MediaCollectionDto> installedWsbVideos)
        {
            using var writableDb = await mediaCollectionDatabase.OpenReadWriteAsync().ConfigureAwait(false);
            writableDb.BeginTransaction();
            try
            {
                // Every listed video is set to track 1, including those already there, so the
                // statement needs no per-row check.
                writableDb.Execute($@"UPDATE MediaKey SET Track=1 WHERE MediaKeyId IN ({string.Join(",", 
                    installedWsbVideos.Select(dto => dto.MediaKeyId))});");
                foreach (var dto in installedWsbVideos)
                {
                    // The download URL goes through the same regex as file paths. Null or empty
                    // URLs are stored as null.
                    var correctedDownloadUrl = !string.IsNullOrEmpty(dto.DownloadUrl) ?
                        CorrectTrackInWsbFilePath(dto.DownloadUrl) : null;
                    writableDb.Execute(@"UPDATE Media SET Title=?, DownloadUrl=? WHERE MediaKeyId=?;",
                        dto.Title, correctedDownloadUrl, dto.MediaKeyId);
                }
            }
            catch (SQLiteException sqle)
            {
                LogHost.Default.Error(
                    "Error attempting to correct wsb urls in media collection", 
                    sqle);
                writableDb.Rollback();
                throw;
            }

            writableDb.Commit();
        }

        private static string CorrectTrackInWsbFilePath(string filePath)
        {
            // Group 1 runs up to the letters after "wsb_", and group 2 starts at "_r" followed by
            // three or four digits and "P.m". The replacement inserts "_01" between the groups.
            // Input that does not match is returned unchanged.
            var rx = new Regex("(.*wsb_[A-Z]*)(_r\\d{3,4}P\\.m.*)");
            const string repl = "$1_01$2";
            return rx.Replace(filePath, repl);
        }

        /// <summary>
        /// First tries the check immediately with the databases found now. If that returns false,
        /// it subscribes to catalog updates and repeats the check after each successful update
        /// while the flag is unset.
        /// </summary>
        private async Task ScheduleWsbCheckRenameAsync(
            ICatalogService catalogService,
            ISqliteDbManager databaseProvider,
            ISettings appSettings)
        {
            // Check for setting
            var renameAndPropsCheckCompletedSetting =
                appSettings.GetValueOrDefaultSafely(
                    WsbCheckRenameCompletedKey,
                    false);
            if (renameAndPropsCheckCompletedSetting)
            {
                return;
            }

            // First try to grab db's as we will likely have what we want pretty quickly
            var catalogDatabaseFile = await FindCatalogDatabaseFileAsync().ConfigureAwait(false);
            // If no catalog .db file was found, catalogDatabaseFile is null, and its Path is read
            // below only when a media collection file exists.
            var mediaCollectionDatabaseFile = await FindMediaCollectionDatabaseFileAsync().ConfigureAwait(false);

            // If we don't have a media collection database, there is nothing to rename.
            if (mediaCollectionDatabaseFile == null)
            {
                // Without a media collection database no videos are installed, so the migration is
                // marked complete.
                appSettings.AddOrUpdateValue(
                    WsbCheckRenameCompletedKey,
                    true);
                return;
            }

            // Otherwise, we do have the databases and can continue and try to check now.
            var catalogDatabase = await databaseProvider.GetReadWriteAsync(
                catalogDatabaseFile.Path).ConfigureAwait(false);
            // Both databases are opened read-write because the check deletes and updates rows in
            // the media collection database.
            var mediaCollectionDatabase = await databaseProvider.GetReadWriteAsync(
                mediaCollectionDatabaseFile.Path).ConfigureAwait(false);

            // If we weren't able to rename above, schedule it after the next catalog update is complete
            if (await CheckRenameInstalledWsbAsync(catalogDatabase, mediaCollectionDatabase, appSettings)
                .ConfigureAwait(false))
            {
                // A true result means the flag is already set, so no subscription is needed.
                return;
            }

            // Subscribe to successful catalog updates, then find db's and check rename.
            // Concat processes pending catalog updates one after another.
            IFile updatedCatalogDatabaseFile = null;
            // The two file variables are shared across the stages of the pipeline. Each Concat
            // runs one inner observable at a time in order, so the last stage reads the files
            // found for the same update.
            IFile updatedMediaCollectionDatabaseFile = null;
            // The flag is re-read on every notification, so updates arriving after a successful
            // check pass nothing through. ObserveOn moves the work off the thread that raised the
            // notification.
            catalogService.CatalogUpdated
                .Where(wasUpdated => wasUpdated &&
                                     !appSettings.GetValueOrDefaultSafely(
                                         WsbCheckRenameCompletedKey, false))
                .ObserveOn(Scheduler.Default)
                .Select(x => Observable.FromAsync(async () =>
                    updatedCatalogDatabaseFile = await FindCatalogDatabaseFileAsync().ConfigureAwait(false)))
                .Concat()
                .Select(x => Observable.FromAsync(async () =>
                    updatedMediaCollectionDatabaseFile = await FindMediaCollectionDatabaseFileAsync().ConfigureAwait(false)))
                .Concat()
                .Select(x => Observable.FromAsync(async () =>
                {
                    // A media collection database that disappeared since startup is treated like
                    // the startup case and marks the migration complete.
                    if (updatedMediaCollectionDatabaseFile == null)
                    {
                        appSettings.AddOrUpdateValue(
                            WsbCheckRenameCompletedKey,
                            true);
                        return;
                    }

                    // These open the freshly found database files.
                    var catalogDb = await databaseProvider.GetReadWriteAsync(
                            updatedCatalogDatabaseFile.Path)
                        .ConfigureAwait(false);
                    var mediaCollectionDb = await databaseProvider.GetReadWriteAsync(
                            updatedMediaCollectionDatabaseFile.Path)
                        .ConfigureAwait(false);
                    // A false result is not an error. The pipeline simply waits for the next
                    // catalog update. An exception ends the subscription after being logged.
                    await CheckRenameInstalledWsbAsync(catalogDb, mediaCollectionDb, appSettings)
                        .ConfigureAwait(false);
                }))
                .Concat()
                .Subscribe(
                    x => { },
                    ex => this.Log().Error("Error attempting to rename wsb videos after catalog update", ex));
        }

        /// <summary>
        /// Holds one installed video, built from the joined MediaKey and Media columns. Track,
        /// Title, DownloadUrl and FilePath are edited in memory before being written back.
        /// </summary>
        [Table("Media")]
        internal class MediaCollectionDto
        {
            [PrimaryKey]
            [AutoIncrement]
            public int MediaKeyId { get; set; }

            public int MepsLanguage { get; set; }

            public int Track { get; set; }

            public string Title { get; set; }

            public string DownloadUrl { get; set; }

            public string FilePath { get; set; }
        }

        /// <summary>
        /// Receives the MepsLanguageId and Title columns of track 1 wsb catalog assets, which
        /// CorrectWsbTitlesInDtos matches against installed languages.
        /// </summary>
        [Table("MediaAsset")]
        internal class CatalogMediaAssetDto
        {
            public string Title { get; set; }

            public int MepsLanguageId { get; set; }
        }
    }
}
