/*
 * Keeps a process-wide map from normalized file paths to SqliteDb instances so every caller of a
 * path shares one writer and reader pool. Requests return the cached instance while it is Opened;
 * a cached one that is closing is awaited and then replaced. Each new instance removes its own map
 * entry when it reports Closed. Writable requests can also bring the schema to the latest version
 * through user_version, and RemoveAsync closes a database before deleting its files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;

namespace Bradano.Meps.XPlat.Sqlite
{
    public static class SqliteDbManager
    {
        /// <summary>
        /// Built once; its first use runs the manager's static constructor and with it the native
        /// provider setup.
        /// </summary>
        private static readonly Lazy<ISqliteDbManager> Instance = new Lazy<ISqliteDbManager>(
            ()=> new CachingSqliteDbManager(),
            LazyThreadSafetyMode.ExecutionAndPublication
        );

        public static ISqliteDbManager Current => Instance.Value;

        internal sealed class CachingSqliteDbManager : ISqliteDbManager
        {
            private readonly ConcurrentDictionary<string, SqliteDb> _cachedDatabases = new();

            /// <summary>
            /// Runs before the manager constructs any SqliteDb, so the provider exists when
            /// SqliteDb's static constructor calls sqlite3_config.
            /// </summary>
            static CachingSqliteDbManager() => Platform.Init();

            /// <summary>
            /// The writer is held only for the schema step and released by the using before the
            /// database is returned.
            /// </summary>
            public async Task<IWritableSqliteDb> GetReadWriteAsync(string path, ISqliteSchemaManagement? schemaManagement = null)
            {
                var database = await GetDbAsync(path, true).ConfigureAwait(false);

                if (schemaManagement != null)
                {
                    using var conn = await database.OpenReadWriteAsync().ConfigureAwait(false);
                    await ManageSchemaAsync(conn, schemaManagement).ConfigureAwait(false);
                }

                return database;
            }

            /// <summary>
            /// The create flag matters only if this call creates the instance; an instance already
            /// cached by a writable request is returned as is.
            /// </summary>
            public async Task<IReadableSqliteDb> GetReadonlyAsync(string path)
            {
                return await GetDbAsync(path, false).ConfigureAwait(false);
            }

            /// <summary>
            /// An unknown path completes at once; a known entry leaves the map only when its close
            /// emits Closed.
            /// </summary>
            public Task CloseAsync(string path)
            {
                return _cachedDatabases.TryGetValue(NormalizePathForCache(path), out var cache)
                    ? cache.CloseAsync()
                    : Task.CompletedTask;
            }

            /// <summary>
            /// Closing first means the main file and its -journal, -wal and -shm sidecars are
            /// deleted only once no connection holds them.
            /// </summary>
            public async Task RemoveAsync(string path)
            {
                await CloseAsync(path).ConfigureAwait(false);
                var fileName = System.IO.Path.GetFileName(path);
                var folderPath = System.IO.Path.GetDirectoryName(path);
                foreach (var sqliteFile in new[]
                {
                    fileName,
                    fileName + "-journal",
                    fileName + "-wal",
                    fileName + "-shm",
                }.Where(f => File.Exists(System.IO.Path.Combine(folderPath!, f))))
                {
                    File.Delete(System.IO.Path.Combine(folderPath!, sqliteFile));
                }
            }

            /// <summary>
            /// Example: user_version 0 runs CreateAsync, 2 with latest 5 runs UpgradeAsync(conn,
            /// 2), and 5 or more does nothing; the version is stored only after the step succeeds.
            /// </summary>
            private async Task ManageSchemaAsync(SQLiteConnection conn, ISqliteSchemaManagement schemaManagement)
            {
                var version = conn.GetUserVersion();
                if (version >= schemaManagement.LatestVersion)
                {
                    return;
                }
                if (version > 0)
                {
                    await schemaManagement.UpgradeAsync(conn, version).ConfigureAwait(false);
                }
                else
                {
                    await schemaManagement.CreateAsync(conn).ConfigureAwait(false);
                }
                conn.Execute($"PRAGMA user_version = {schemaManagement.LatestVersion};");
            }

            /// <summary>
            /// A cached Opened instance is reused; a closing one is awaited so a new instance never
            /// opens the file during its checkpoint.
            /// </summary>
            private async Task<SqliteDb> GetDbAsync(string path, bool shouldCreateNonExistent)
            {
                var normalizedCacheKey = NormalizePathForCache(path);
                if (_cachedDatabases.TryGetValue(normalizedCacheKey, out var cacheValue))
                {
                    // FIRE & FORGET Scenario => New instance of Sqlite Db with same path prior to close completion
                    var connectionState = await cacheValue.ConnectionStateChanged
                        .FirstAsync();

                    if(connectionState == SqliteDb.ConnectionState.Opened)
                    {
                        return cacheValue;
                    }

                    // Closed is emitted inside the close task and the removal subscription runs
                    // synchronously, so the stale entry is gone when this returns.
                    await cacheValue.CloseAsync().ConfigureAwait(false);
                }

                var newEntry = new SqliteDb(path, shouldCreateNonExistent);
                // If another caller added an instance first, theirs is returned and this one is
                // dropped, having opened nothing.
                cacheValue = _cachedDatabases.GetOrAdd(normalizedCacheKey, newEntry);
                if (cacheValue == newEntry)
                {
                    newEntry.ConnectionStateChanged
                        .Where(state => state == SqliteDb.ConnectionState.Closed)   // first time closed emitted
                        .Take(1)                                                    // prevents multiple deletions when calling `Dispose` externally
                        .Do(__ => _cachedDatabases.TryRemove(normalizedCacheKey, out _))
                        .Subscribe();
                }

                return cacheValue;
            }
        }

        /// <returns> A lower-cased string of the absolute file path </returns>
        /// <remarks>
        /// Designed as a hack for Android as filepaths may operation-case sensitive or insensitive.
        /// </remarks>
        private static string NormalizePathForCache(string path)
        {
            // DirectoryInfo makes relative paths absolute; for example "/Data/App/Db.sqlite"
            // becomes "/data/app/db.sqlite", and Uri escapes characters such as spaces.
            return new Uri(new DirectoryInfo(path).FullName)
                .AbsolutePath
                .ToLower();
        }
    }
}
