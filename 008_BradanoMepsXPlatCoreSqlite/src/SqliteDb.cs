/*
 * Manages one SQLite file with a single shared read-write connection and a small pool of read-only
 * connections, and coordinates their shutdown. OpenReadWriteAsync waits on a one-slot semaphore,
 * and disposing the RW connection frees the slot instead of closing the connection. OpenRead takes
 * a connection from the pool or opens one, and disposing it offers it back through OfferToCache. A
 * shared counter tracks the connections that have been handed out. CloseAsync publishes Closing,
 * waits for that counter to reach zero and then really closes everything.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SQLitePCL;

namespace Bradano.Meps.XPlat.Core.Sqlite
{
    internal sealed class SqliteDb : IWritableSqliteDb
    {
        internal enum ConnectionState
        {
            Opened,
            Closing,
            Closed
        }
        
        /// <summary>
        /// Once the pool holds this many read-only connections, any further returned connection is
        /// closed. For example, of five disposed in turn while the database is open, three are
        /// pooled and two are closed.
        /// </summary>
        internal const int MaxRoConnPoolSize = 3;
        internal const int PageSize = 4096;

        /// <summary>
        /// Puts the native library into serialized threading mode before the first instance opens a
        /// connection, so one connection may be used from several threads.
        /// </summary>
        static SqliteDb()
        {
            raw.sqlite3_config(raw.SQLITE_CONFIG_SERIALIZED);
        }

        private readonly SemaphoreSlim _rwConnSync = new SemaphoreSlim(1, 1);
        private readonly Lazy<CachedRwSqliteConnection> _rwConn;
        private readonly ConcurrentBag<CacheableReadonlySqliteConnection> _roConnPool = new ConcurrentBag<CacheableReadonlySqliteConnection>();
        private readonly BehaviorSubject<ConnectionState> _connStateSubject = new BehaviorSubject<ConnectionState>(ConnectionState.Opened);
        private readonly Lazy<Task> _closeDbTask;
        private long _connectionsInUse;

        internal SqliteDb(string path, bool shouldCreateNonExistent)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(nameof(path));
            }

            ConnectionStateChanged = _connStateSubject.AsObservable();
            Path = path;

            // PublicationOnly means a failed open is not cached, so a later OpenReadWriteAsync
            // tries again to create the connection.
            _rwConn = new Lazy<CachedRwSqliteConnection>(() => new CachedRwSqliteConnection(this, shouldCreateNonExistent, () =>
            {
                Interlocked.Decrement(ref _connectionsInUse);
                _rwConnSync.Release();
            }), LazyThreadSafetyMode.PublicationOnly);
            
            // The Lazy wrapper makes every CloseAsync call share one close sequence and await the
            // same task.
            _closeDbTask = new Lazy<Task>(async () =>
            {
                // Publishing Closing first makes OpenRead and OpenReadWriteAsync refuse new
                // connections and makes OfferToCache stop pooling.
                _connStateSubject.OnNext(ConnectionState.Closing);

                while (Interlocked.Read(ref _connectionsInUse) > 0)
                {
                    await Task.Delay(50).ConfigureAwait(false);
                }

                // Pooled connections are idle. OfferToCache now refuses them, so disposing them
                // really closes them.
                while (_roConnPool.TryTake(out CacheableReadonlySqliteConnection conn))
                {
                    conn.Dispose();
                }
            
                if (_rwConn.IsValueCreated)
                {
                    // Takes the RW slot so the checkpoint can't overlap a writer's use. The
                    // dispose that follows closes the connection for real because it has seen
                    // Closing.
                    await _rwConnSync.WaitAsync().ConfigureAwait(false);
                    CachedRwSqliteConnection connection = _rwConn.Value;
                    try
                    {
                        // Copies the write-ahead log back into the main database file before the
                        // connection closes. A failure is only logged.
                        connection.ExecuteScalar<int>("PRAGMA wal_checkpoint(FULL);");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Something went wrong with wal_checkpoint: {ex}");
                    }
                    connection.Dispose();
                }

                _connStateSubject.OnNext(ConnectionState.Closed);
            });
        }

        internal IObservable<ConnectionState> ConnectionStateChanged { get; }
        internal string Path { get; }
        internal int NumCachedReadOnlyConnections => _roConnPool.Count;
        
        public SQLiteConnection OpenRead()
        {
            if (_connStateSubject.Value != ConnectionState.Opened)
            {
                throw new InvalidOperationException("Attempting to acquire a RO conn after calling for db close");
            }

            // Counted before any return so that CloseAsync waits for this connection. The count is
            // undone below if opening fails.
            Interlocked.Increment(ref _connectionsInUse);
            if (_roConnPool.TryTake(out CacheableReadonlySqliteConnection conn))
            {
                return conn;
            }

            try
            {
                return new CacheableReadonlySqliteConnection(this);
            }
            catch
            {
                Interlocked.Decrement(ref _connectionsInUse);
                throw;
            }
        }

        public async Task<SQLiteConnection> OpenReadWriteAsync()
        {
            if (_connStateSubject.Value != ConnectionState.Opened)
            {
                throw new InvalidOperationException("Attempting to acquire a RW conn after calling for db close");
            }

            await _rwConnSync.WaitAsync().ConfigureAwait(false);
            Interlocked.Increment(ref _connectionsInUse);

            try
            {
                // The first use opens the file, and later callers get the same instance. If that
                // fails, the count and the slot are given back.
                return _rwConn.Value;
            }
            catch
            {
                Interlocked.Decrement(ref _connectionsInUse);
                _rwConnSync.Release();
                throw;
            }
        }

        public Task CloseAsync()
        {
            return _closeDbTask.Value;
        }

        internal static void Vacuum(SQLiteConnection rw)
        {
            if (!(rw is CachedRwSqliteConnection))
            {
                throw new InvalidOperationException("VACUUM must only be called using the RW conn");
            }
            rw.Execute("VACUUM;");
        }

        /// <summary>
        /// Every read-only connection calls this when disposed. It always ends that connection's
        /// in-use count and returns true only when the connection was added to the pool.
        /// </summary>
        internal bool OfferToCache(CacheableReadonlySqliteConnection conn)
        {
            Interlocked.Decrement(ref _connectionsInUse);
            if (_connStateSubject.Value != ConnectionState.Opened || _roConnPool.Count >= MaxRoConnPoolSize)
            {
                return false;
            }

            _roConnPool.Add(conn);
            return true;
        }

        internal class CacheableReadonlySqliteConnection : SQLiteConnection
        {
            private readonly SqliteDb _db;

            internal CacheableReadonlySqliteConnection(SqliteDb db) : base(db.Path, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache, true)
            {
                _db = db;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !_db.OfferToCache(this))
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// The single RW connection. It uses the Create flag only when shouldCreateNonExistent is
        /// set, switches to WAL mode and stays open across disposes until the database is closing.
        /// </summary>
        private sealed class CachedRwSqliteConnection : SQLiteConnection
        {
            private readonly Action _returnToCache;
            private readonly IDisposable _connectionStateSubscription;
            private bool _dbClosing;

            internal CachedRwSqliteConnection(SqliteDb db, bool shouldCreateNonExistent, Action returnToCache)
                : base(db.Path, (shouldCreateNonExistent ? SQLiteOpenFlags.Create : 0) | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.PrivateCache, true)
            {
                // Tracks the published state so that dispose knows whether to close the connection
                // or only hand it back. BehaviorSubject delivers the current state at once.
                _connectionStateSubscription = db.ConnectionStateChanged.Subscribe(state =>
                {
                    _dbClosing = state != ConnectionState.Opened;
                });
                _returnToCache = returnToCache;
                // Page size is set before the switch to WAL because SQLite can't change the page
                // size once a database is in WAL mode.
                Execute($"PRAGMA page_size={PageSize}");
                // Now we call database-modifying pragma
                ExecuteScalar<int>("PRAGMA journal_mode=wal;");
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _returnToCache();
                }
                
                if (_dbClosing)
                {
                    // We won't be needing this subscription anymore
                    _connectionStateSubscription.Dispose();
                    
                    base.Dispose(true);
                }
            }
        }
    }
}
