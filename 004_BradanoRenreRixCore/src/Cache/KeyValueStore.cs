/*
 * Keeps JSON-serialized objects in a SQLite key-value table, with a ConcurrentDictionary in front
 * for single-key reads. Keys come from ICacheKeyComposer, so each type T gets its own key suffix.
 * Inserts and deletes hit the database first, then update the map under _mapLock while bumping
 * _writeGeneration. A read that misses the map queries the database and caches the result only if
 * no write happened meanwhile. GetAllAsync reads the database alone, and every operation first
 * awaits the database task started in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SQLite;
using Newtonsoft.Json;
using Bradano.RenreRix.Core.Cache.DataTransfer;
using Bradano.RenreRix.Core.IO;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Core.Cache
{
    public class KeyValueStore : IKeyedObjectStore
    {
        /// <summary>
        /// Started once in the constructor and awaited by every call, so the database is opened
        /// once; if that fails, each later await rethrows the failure.
        /// </summary>
        private readonly Task<IWritableSqliteDb> _initDbTask;
        private readonly ICacheKeyComposer _cacheKeyComposer;
        private readonly ConcurrentDictionary<string, byte[]> _inMemoryCache = new ConcurrentDictionary<string, byte[]>();
        private readonly object _mapLock = new object();
        /// <summary>
        /// Counts inserts and deletes; it is read under _mapLock so a reader can tell whether a
        /// write raced its database query.
        /// </summary>
        private long _writeGeneration;

        public KeyValueStore(ICacheKeyComposer cacheKeyComposer, ISqliteDbManager databaseProvider = null)
        {
            Validation.Requires.NotNull(cacheKeyComposer, nameof(cacheKeyComposer));

            _cacheKeyComposer = cacheKeyComposer;
            // The database path is read here, once, so a FileStorage.TestInstance must already be
            // set in this async flow to redirect it.
            _initDbTask = (databaseProvider ?? SqliteDbManager.Current).GetReadWriteAsync(Path.Combine(FileStorage.DataFolderPath, "keyValueStore.db"), new KeyValueStoreSchemaManager());
        }

        public async Task<IEnumerable<T>> GetAllAsync<T>() where T: class
        {
            var t = await _initDbTask.ConfigureAwait(false);

            using (var conn = t.OpenRead())
            {
                // For example, wildcard "_A.B" gives the pattern "%_A.B". LIKE takes that "_" for any
                // character and ignores case, so only keys really ending in the suffix are kept.
                // Results come only from the database, not the in-memory map.
                var wildcard = _cacheKeyComposer.GetWildcard<T>();
                var cached = conn.Query<KeyValueDto>(@"SELECT * FROM KeyValue WHERE Key LIKE ?", "%" + wildcard);
                // Query has already loaded the rows, so the deferred Where/Select runs after the
                // connection closes, and each enumeration deserializes afresh.
                return cached.Where(kv => kv.Key.EndsWith(wildcard, StringComparison.Ordinal)).Select(kv => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(kv.Value)));
            }
        }

        public async Task<T> GetAsync<T>(string key) where T: class
        {
            var cachedObj = await GetValidatedCachedValueAsync(_cacheKeyComposer.ComposeKey<T>(key)).ConfigureAwait(false);
            // A missing key yields null bytes, hence default(T), which is null for a class.
            return cachedObj == null
                ? default(T)
                : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(cachedObj));
        }

        public async Task InsertOrUpdateAsync<T>(string key, T value) where T: class
        {
            Validation.Requires.NotNull(value, nameof(value));

            var primaryKey = _cacheKeyComposer.ComposeKey<T>(key);
            var bytesToCache = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

            var conn = await (await _initDbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false);
            using (conn)
            {
                conn.InsertOrReplace(new KeyValueDto
                {
                    Key = primaryKey,
                    Value = bytesToCache,
                    LastModified = DateTimeOffset.UtcNow
                });
            }

            // Runs only after the database write returns; bumping the generation stops an
            // in-flight read from caching an older value over this one.
            lock (_mapLock)
            {
                _writeGeneration++;
                _inMemoryCache.AddOrUpdate(primaryKey, bytesToCache, (_, __) => bytesToCache);
            }
        }

        public async Task DeleteAsync<T>(string key) where T: class
        {
            var primaryKey = _cacheKeyComposer.ComposeKey<T>(key);

            using (var conn = await (await _initDbTask.ConfigureAwait(false)).OpenReadWriteAsync().ConfigureAwait(false))
            {
                // Delete finds the row by its primary key, so only Key needs filling.
                conn.Delete(new KeyValueDto {Key = primaryKey});
            }

            lock (_mapLock)
            {
                _writeGeneration++;
                _inMemoryCache.TryRemove(primaryKey, out var _);
            }
        }

        private async Task<byte[]> GetValidatedCachedValueAsync(string primaryKey)
        {
            // Lock-free hit; a null stored by an earlier miss also counts, returning null without
            // touching the database.
            if (_inMemoryCache.TryGetValue(primaryKey, out var v))
            {
                return v;
            }

            long generation;
            lock (_mapLock)
            {
                generation = _writeGeneration;
            }
            v = await QueryValueAsync(primaryKey).ConfigureAwait(false);
            lock (_mapLock)
            {
                // E.g. generation 5 is taken, then an insert during the query makes it 6: the read
                // value is returned but not cached, since it may predate that write.
                if (generation != _writeGeneration)
                {
                    return v;
                }
                // If another reader cached first, its value wins so every caller sees the same
                // bytes.
                return _inMemoryCache.TryAdd(primaryKey, v) ? v : _inMemoryCache[primaryKey];
            }
                
        }

        private async Task<byte[]> QueryValueAsync(string primaryKey)
        {
            var t = await _initDbTask.ConfigureAwait(false);
            using (var conn = t.OpenRead())
            {
                return conn.Find<KeyValueDto>(primaryKey)?.Value;
            }

        }

        /// <summary>
        /// Version 1 creates the table from KeyValueDto's attributes; UpgradeAsync has nothing to
        /// do.
        /// </summary>
        private sealed class KeyValueStoreSchemaManager : ISqliteSchemaManagement
        {
            public int LatestVersion { get; } = 1;

            public Task CreateAsync(SQLiteConnection conn)
            {
                conn.CreateTable<KeyValueDto>();
                return Task.CompletedTask;
            }

            public Task UpgradeAsync(SQLiteConnection connection, int fromVersion)
            {
                return Task.CompletedTask;
            }
        }
    }
}
