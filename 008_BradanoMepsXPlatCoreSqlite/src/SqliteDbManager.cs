/*
 * Keeps one process-wide manager that caches databases by path. A request returns the cached
 * database if it is still open; otherwise it creates one and drops the cache entry as soon as that
 * database starts closing. Locally owned databases may be created if missing and get their schema
 * brought to the latest version.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SQLite;
using System.Reactive.Linq;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    public static class SqliteDbManager
    {
        public static ISqliteDbManager Current => Instance.Value;
        private static readonly Lazy<ISqliteDbManager> Instance = new Lazy<ISqliteDbManager>(() => new CachingSqliteDbManager());
        internal sealed class CachingSqliteDbManager : ISqliteDbManager
        {
            static CachingSqliteDbManager()
            {
                Platform.Init();
            }
            
            private readonly ConcurrentDictionary<string, SqliteDb> _cachedDatabases = new ConcurrentDictionary<string, SqliteDb>();

            public async Task<IWritableSqliteDb> GetLocallyOwnedReadWriteAsync(string path, ISqliteSchemaManagement schemaManagement)
            {
                SqliteDb database = await GetDbAsync(path, true).ConfigureAwait(false);
                // Disposing at the end of the schema step hands the shared RW connection back
                // rather than closing it.
                using (SQLiteConnection conn = await database.OpenReadWriteAsync().ConfigureAwait(false))
                {
                    await ManageSchemaAsync(conn, schemaManagement).ConfigureAwait(false);
                }

                return database;
            }

            public async Task<IWritableSqliteDb> GetRemotelyOwnedReadWriteAsync(string path)
            {
                return await GetDbAsync(path, false).ConfigureAwait(false);
            }

            public async Task<IReadableSqliteDb> GetReadonlyAsync(string path)
            {
                return await GetDbAsync(path, false).ConfigureAwait(false);
            }

            private async Task ManageSchemaAsync(SQLiteConnection conn, ISqliteSchemaManagement schemaManagement)
            {
                int currentVersion = conn.GetUserVersion();
                // A user_version of 0 means an empty database. For example, with a latest version
                // of 3, a stored 0 calls CreateAsync, a stored 1 calls UpgradeAsync(conn, 1), and
                // a stored 3 or more does nothing.
                if (currentVersion >= schemaManagement.LatestVersion)
                {
                    return;
                }

                if (currentVersion > 0)
                {
                    await schemaManagement.UpgradeAsync(conn, currentVersion).ConfigureAwait(false);
                }
                else
                {
                    await schemaManagement.CreateAsync(conn).ConfigureAwait(false);
                }
                // The version is stamped only after create or upgrade completes, so a failure
                // leaves the old version for the next attempt.
                conn.Execute($"PRAGMA user_version = {schemaManagement.LatestVersion};");
            }

            private async Task<SqliteDb> GetDbAsync(string path, bool shouldCreateNonExistent)
            {
                if (_cachedDatabases.TryGetValue(path, out SqliteDb cachedOne))
                {
                    // ConnectionStateChanged replays the current state, so this completes
                    // immediately.
                    var status = await cachedOne.ConnectionStateChanged.FirstAsync();
                    if (status != SqliteDb.ConnectionState.Opened)
                    {
                        throw new InvalidOperationException("Attempting to get a db that is in the process of closing");
                    }
                    return cachedOne;
                }
                // The first request for a path decides whether a missing file may be created.
                // Later requests get the cached instance whatever flag they pass.
                SqliteDb newDb = new SqliteDb(path, shouldCreateNonExistent);
                _cachedDatabases.TryAdd(path, newDb);
                // Removing the entry on Closing lets a later request for the same path open a
                // fresh database.
                newDb.ConnectionStateChanged.Where(state => state == SqliteDb.ConnectionState.Closing).Take(1).Subscribe(state =>
                {
                    _cachedDatabases.TryRemove(path, out _);
                });
                return newDb;
            }
        }
    }
}
