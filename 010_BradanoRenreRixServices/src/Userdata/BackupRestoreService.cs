using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Splat;
using Validation;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.RenreRix;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using IFile = Bradano.Meps.XPlat.IO.IFile;
using IFileStorage = Bradano.Meps.XPlat.IO.IFileStorage;
using IFolder = Bradano.Meps.XPlat.IO.IFolder;
using CollisionOption = Bradano.Meps.XPlat.IO.CollisionOption;

namespace Bradano.RenreRix.Services.UserData
{
    public class BackupRestoreService : IBackupRestoreService, IEnableLogger
    {
        /// <summary>
        /// Written into the Version field of every manifest this service creates.
        /// </summary>
        internal const int RenreRixFileVersionNumber = 1;

        /// <summary>
        /// Used to find the live SQLite file inside the user-data folder, and recorded as
        /// DatabaseName in each manifest.
        /// </summary>
        internal const string UserDatabaseFileName = "userData.db";

        private readonly ISqliteDbManager _databaseProvider;

        /// <summary>
        /// The subjects stay private, and only their AsObservable wrappers are published, so
        /// subscribers cannot push events themselves.
        /// </summary>
        private readonly Subject<Unit> _restoreFailed = new Subject<Unit>();

        private readonly Xamarin.Essentials.Interfaces.IDeviceInfo _deviceInfo;

        private readonly IFileStorage _fileStorage;

        private readonly Subject<Unit> _userdataChanged = new Subject<Unit>();

        /// <summary>
        /// A null argument is replaced by SqliteDbManager.Current or by an instance from the
        /// service locator, so callers may pass only the dependencies they want to substitute.
        /// </summary>
        internal BackupRestoreService(ISqliteDbManager databaseProvider = null, Xamarin.Essentials.Interfaces.IDeviceInfo deviceInfo = null, IFileStorage fileStorage = null)
        {
            _databaseProvider = databaseProvider ?? SqliteDbManager.Current;
            _deviceInfo = deviceInfo ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<Xamarin.Essentials.Interfaces.IDeviceInfo>();
            _fileStorage = fileStorage ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IFileStorage>();
            UserdataChanged = _userdataChanged.AsObservable();
            RestoreFailed = _restoreFailed.AsObservable();
        }

        public IObservable<Unit> UserdataChanged { get; }

        public IObservable<Unit> RestoreFailed { get; }

        /// <summary>
        /// Used as split separators for backup file names; each occurrence becomes an underscore,
        /// so two adjacent illegal characters give two underscores.
        /// </summary>
        internal static readonly char[] IllegalCharacters = new[]
            {'\\', '<', '>', '*', '?', '/', ':', '\'', '"', '‘', '’', '“', '”', ' '};

        /// <summary>
        /// The folder lookups sit outside the try, so their exceptions reach the caller; any later
        /// failure is logged and yields null instead of a file.
        /// </summary>
        public async Task<IFile> CreateUserDataBackupAsync()
        {
            var tempFolder = await _fileStorage.GetFolder(RenviniaFileStorage.TempFolderPath).ConfigureAwait(false);
            var userdataFolder = await _fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath).ConfigureAwait(false);

            try
            {
                var currentUserDatabaseFile = await userdataFolder.GetFile(UserDatabaseFileName).ConfigureAwait(false);

                // All metadata is read through this connection before VACUUM and close, because
                // the later steps need the database shut.
                IWritableSqliteDb db = await _databaseProvider
                                                  .GetReadWriteAsync(
                                                       currentUserDatabaseFile.Path)
                                                  .ConfigureAwait(false);

                string backupFileName = GetDefaultFileNameForBackup();
                RenreRixFileManifest manifest = new RenreRixFileManifest
                    {
                        Name = backupFileName,
                        CreationDate = DateTimeOffset.Now,
                        Version = RenreRixFileVersionNumber,
                        Type = RenreRixFileType.UserData,
                        UserDataBackup = new RenreRixFileManifest.UserDataBackupDetails
                            {
                                LastModifiedDate = GetLastModifiedDate(db),
                                DeviceName = _deviceInfo.Name,
                                DatabaseName = UserDatabaseFileName,
                                Hash = await currentUserDatabaseFile.ComputeHashAsync(SHA256.Create()).ConfigureAwait(false),
                                SchemaVersion = GetSchemaVersion(db),
                            },
                    };

                await Vacuum(db).ConfigureAwait(false);
                await db.CloseAsync().ConfigureAwait(false);

                // The name carries only the date and the device, so a second backup from the same
                // device on the same day overwrites the first one.
                IFile backupFile = await tempFolder.CreateFile(backupFileName, CollisionOption.ReplaceExisting).ConfigureAwait(false);

                // The manifest is placed ahead of every file in the user-data folder, and the
                // freshly vacuumed database is among those files.
                await backupFile.CompressAllFilesAsync(
                         new IFile[] {new InMemoryManifestFile(manifest)}
                             .Concat(await userdataFolder.GetFiles().ConfigureAwait(false))
                             .ToList())
                     .ConfigureAwait(false);

                _userdataChanged.OnNext(Unit.Default);

                return backupFile;
            }
            catch (Exception e)
            {
                this.Log().Error("Backup failed.", e);
                return null;
            }
        }

        /// <summary>
        /// Requires.NotNull throws before any folder work. Otherwise the result holds the archive's
        /// device and date next to the current device and date, or the exception that stopped the
        /// check.
        /// </summary>
        public async Task<ValidationResponse> ValidateUserDataBackupAsync(IFile userDataBackup)
        {
            Requires.NotNull(userDataBackup, nameof(userDataBackup));

            IFolder tempFolder = await _fileStorage.GetFolder(RenviniaFileStorage.TempFolderPath).ConfigureAwait(false);
            IFolder userdataFolder = await _fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath).ConfigureAwait(false);
            IFile currentUserDatabaseFile = await userdataFolder.GetFile(UserDatabaseFileName).ConfigureAwait(false);

            IReadableSqliteDb db = await _databaseProvider
                                          .GetReadonlyAsync(currentUserDatabaseFile.Path)
                                          .ConfigureAwait(false);

            // For an archive named "X.renrerix", the folder is temp/X; an existing one is
            // replaced, and the finally block deletes it.
            string validateFolderName = Path.GetFileNameWithoutExtension(userDataBackup.Name);

            IFolder validateFolder = await tempFolder.CreateFolder(validateFolderName, CollisionOption.ReplaceExisting).ConfigureAwait(false);

            IReadableSqliteDb userDatabase = null;

            try
            {
                // Only the manifest entry is read; the database inside the archive is not opened
                // at this stage.
                var manifest = await ExtractManifestAsync(userDataBackup).ConfigureAwait(false);
                int currentSchemaVersion = GetSchemaVersion(db);

                // Example: a manifest schema of 5 against a live user_version of 4 is rejected,
                // while 4 or lower passes.
                if (manifest.UserDataBackup.SchemaVersion > currentSchemaVersion)
                {
                    // Schema versions are incompatible, try upgrading the current schema or use a backup with the proper
                    // schema version.
                    throw new Exception("User database has an invalid schema version.");
                }

                return new ValidationResponse(manifest.UserDataBackup.DeviceName, manifest.UserDataBackup.LastModifiedDate, _deviceInfo.Name, GetLastModifiedDate(db));
            }
            catch (Exception e)
            {
                this.Log().Error("Validation failed.", e);
                return new ValidationResponse(e);
            }
            finally
            {
                if (userDatabase != null)
                {
                    await userDatabase.CloseAsync().ConfigureAwait(false);
                }

                await validateFolder.Delete().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true when the extracted database passes the integrity check, and false after
        /// logging and after rolling back where possible.
        /// </summary>
        public async Task<bool> RestoreUserDataBackupAsync(IFile userDataBackup)
        {
            Requires.NotNull(userDataBackup, nameof(userDataBackup));

            IFolder userdataFolder = await _fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath).ConfigureAwait(false);
            // ToFileTime turns the current time into a large integer, so each restore gets its own
            // sibling path such as "<userdata path>_<number>".
            string backupPath = $"{userdataFolder.Path}_{DateTime.Now.ToFileTime()}";
            // Only once the live folder is moved aside is there anything to roll back.
            bool movedAside = false;

            try
            {
                string dbPath = Path.Combine(userdataFolder.Path, UserDatabaseFileName);

                // The live database is closed first, so no connection from the provider still
                // refers to the file while the folder is moved.
                await _databaseProvider.CloseAsync(dbPath).ConfigureAwait(false);

                Directory.Move(userdataFolder.Path, backupPath);
                movedAside = true;

                // An empty folder is recreated at the original path, so userdataFolder and dbPath
                // point at the extraction target.
                Directory.CreateDirectory(userdataFolder.Path);

                // Every extraction error surfaces here as the generic "Archive is bad" exception.
                await ExtractUserDataBackupAsync(userDataBackup, userdataFolder).ConfigureAwait(false);

                SQLite.SQLiteConnection db = await (await _databaseProvider
                                                          .GetReadWriteAsync(
                                                               dbPath)
                                                          .ConfigureAwait(false))
                                                 .OpenReadWriteAsync()
                                                 .ConfigureAwait(false);

                // The connection is disposed whether or not the check throws, before the outer
                // catch can delete or move the folder.
                try
                {
                    bool passesIntegrityCheck = Bradano.Meps.XPlat.Sqlite.SqliteConnectionEx.GetPassesIntegrityCheck(db);

                    if (!passesIntegrityCheck)
                    {
                        throw new Exception("User database failed the integrity check.");
                    }
                }
                finally
                {
                    db?.Dispose();
                }
            }
            catch (Exception e)
            {
                // If CloseAsync or Directory.Move fails, movedAside is still false and the live
                // folder is left alone. After a failure past that point, the partly restored
                // folder is deleted and the original is moved back.
                this.Log().Error("Restore failed.", e);
                _restoreFailed.OnNext(Unit.Default);
                if (movedAside)
                {
                    Directory.Delete(userdataFolder.Path, true);
                    Directory.Move(backupPath, userdataFolder.Path);
                }

                return false;
            }
            finally
            {
                // Runs on both success and failure, before the old copy is deleted.
                _userdataChanged.OnNext(Unit.Default);
            }

            // The old data is discarded only after the restored database passes the integrity
            // check; a copy that cannot be deleted does not undo the restore.
            try
            {
                Directory.Delete(backupPath, true);
            }
            catch (Exception e)
            {
                this.Log().Error("Could not delete the replaced user data.", e);
            }

            return true;
        }

        /// <summary>
        /// entry.Name ignores any directory inside the archive, so the first entry named
        /// manifest.json anywhere is used; First throws when none exists, and the caller's catch
        /// turns that into a failed validation.
        /// </summary>
        private static async Task<RenreRixFileManifest> ExtractManifestAsync(IFile zipArchive)
        {
            using (Stream stream = await zipArchive.OpenRead())
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            using (Stream manifestFile =
                archive.Entries.First(entry => entry.Name == InMemoryManifestFile.ManifestFileName).Open())
            {
                return JsonConvert.DeserializeObject<RenreRixFileManifest>(
                    new StreamReader(manifestFile).ReadToEnd());
            }
        }

        /// <summary>
        /// The original exception is discarded, so the restore log shows only this message.
        /// </summary>
        private static async Task ExtractUserDataBackupAsync(IFile userDataBackup, IFolder folder)
        {
            try
            {
                await userDataBackup.ExtractAllFilesAsync(folder).ConfigureAwait(false);
            }
            catch
            {
                throw new Exception("Archive is bad and cannot be extracted.");
            }
        }

        /// <summary>
        /// A null, missing or unparseable LastModified value makes TryParse return false, and that
        /// path throws instead of returning a default date.
        /// </summary>
        private static DateTimeOffset GetLastModifiedDate(IReadableSqliteDb db)
        {
            using (SQLite.SQLiteConnection conn = db.OpenRead())
            {
                string lastModifiedString = conn.ExecuteScalar<string>("SELECT LastModified FROM LastModified;");
                return DateTimeOffset.TryParse(lastModifiedString, out DateTimeOffset lastModified)
                    ? lastModified
                    : throw new Exception("LastModified must be valid, but it could not be parsed.");
            }
        }

        /// <summary>
        /// Reads SQLite's user_version header field, which stays 0 unless the schema code set it.
        /// </summary>
        private static int GetSchemaVersion(IReadableSqliteDb db)
        {
            using (SQLite.SQLiteConnection conn = db.OpenRead())
            {
                return conn.ExecuteScalar<int>("PRAGMA user_version;");
            }
        }

        /// <summary>
        /// The connection is disposed even when VACUUM throws, and the exception still propagates
        /// to the backup's catch.
        /// </summary>
        private static async Task Vacuum(IWritableSqliteDb db)
        {
            SQLite.SQLiteConnection conn = await db.OpenReadWriteAsync().ConfigureAwait(false);
            try
            {
                conn.Execute("VACUUM;");
            }
            finally
            {
                conn?.Dispose();
            }
        }

        /// <summary>
        /// Lets the manifest be zipped next to real files without being written to disk; Name,
        /// OpenRead and GetLength return values, CheckExists reports true and Delete does nothing.
        /// </summary>
        private sealed class InMemoryManifestFile : IFile
        {
            private readonly byte[] _contents;

            internal const string ManifestFileName = "manifest.json";

            public InMemoryManifestFile(RenreRixFileManifest manifest)
            {
                // The JSON is serialized once here, so later changes to the manifest object do not
                // reach the archive.
                _contents = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest));
                Name = ManifestFileName;
            }

            public string Name { get; }

            public string Path => throw new NotImplementedException();

            public Task<Stream> OpenRead()
            {
                // Each call wraps the same bytes in a new MemoryStream, so every reader starts at
                // position 0.
                return Task.FromResult<Stream>(new MemoryStream(_contents));
            }

            public Task<DateTimeOffset> GetLastModifiedAsync()
            {
                throw new NotImplementedException();
            }

            #region Not Implemented

            public Task<bool> CheckExists()
            {
                return Task.FromResult(true);
            }

            public Task Copy(
                IFolder destinationPath,
                CollisionOption collisionOption = CollisionOption.FailIfExists)
            {
                throw new NotImplementedException();
            }

            public Task Delete()
            {
                return Task.CompletedTask;
            }

            public Task<DateTimeOffset> GetLastModified()
            {
                throw new NotImplementedException();
            }

            public Task<long> GetLength()
            {
                // Gives the byte count of the UTF-8 JSON, which can exceed its character count
                // when names contain non-ASCII characters.
                return Task.FromResult((long)_contents.Length);
            }

            public Task<IFolder> GetParent()
            {
                throw new NotImplementedException();
            }

            public Task Move(IFolder destination, CollisionOption collisionOption = CollisionOption.FailIfExists)
            {
                throw new NotImplementedException();
            }

            public Task<Stream> OpenReadWrite()
            {
                return OpenRead();
            }

            public Task Rename(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists)
            {
                throw new NotImplementedException();
            }

            #endregion
        }

        /// <summary>
        /// Example: device "Ann's Phone" on 2024-03-05 gives
        /// UserdataBackup_2024-03-05_Ann_s_Phone.renrerix.
        /// </summary>
        private string GetDefaultFileNameForBackup()
        {
            string deviceName = _deviceInfo.Name;
            // With the invariant culture, the date always uses Gregorian digits in year-month-day
            // order, whatever the device locale.
            string timestampString = DateTime.Now.ToString(@"yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            string fileName = $@"UserdataBackup_{timestampString}_{deviceName}";

            // Replace any illegal characters in the file name
            fileName = string.Join("_", fileName.Split(IllegalCharacters));

            return $"{fileName}.renrerix";
        }
    }
}
