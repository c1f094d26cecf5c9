/*
 * Wraps one SQLite file with a single shared read-write connection and a small pool of reusable
 * readonly connections. Callers get connections through OpenRead and OpenReadWriteAsync and hand
 * them back by disposing them; disposal returns a reader to the pool and releases the writer's
 * semaphore instead of closing it. A shared in-use counter and a state subject (Opened, Closing,
 * Closed) tie this to closing: close blocks new opens, waits for the counter to reach zero, closes
 * the pooled readers, checkpoints the WAL on the writer and closes it. Observers of the state,
 * such as the manager, learn when the file is fully released.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using SQLitePCL;

namespace Bradano.Meps.XPlat.Sqlite
{
    #nullable enable
    internal sealed class SqliteDb : IWritableSqliteDb
    {
        /// <summary>
        /// Caps idle readers kept for reuse; a reader returned while three are already pooled is
        /// closed instead.
        /// </summary>
        internal const int MaxRoConnPoolSize = 3;

        //
        // Min supported API Level (23) does not support 16KB Android page size
        // API version 27 & above supports
        // https://developer.android.com/about/versions/oreo/android-8.1
        // https://developer.android.com/guide/practices/page-sizes
        internal const int PageSize = 4096;

        /// <summary>
        /// Admits one writer holder at a time; released by the writer's release action on dispose,
        /// and taken for good by close.
        /// </summary>
        private readonly SemaphoreSlim _rwConnSync = new (1, 1);
        /// <summary>
        /// PublicationOnly means a failed connection open is not cached, so the next
        /// OpenReadWriteAsync tries again.
        /// </summary>
        private readonly Lazy<CachedRwSqliteConnection> _rwConn;
        /// <summary>
        /// ExecutionAndPublication makes every CloseAsync call share one close run and one task.
        /// </summary>
        private readonly Lazy<Task> _closeDbTask;

        /// <summary>
        /// Readers and the writer handed out and not yet disposed; close waits on it reaching zero.
        /// </summary>
        private long _connectionsInUse;
        private readonly ConcurrentBag<CacheableReadonlySqliteConnection> _roConnPool = new();
        /// <summary>
        /// Starts Opened; its Value gates new opens synchronously, and new subscribers receive the
        /// current state at once.
        /// </summary>
        private readonly BehaviorSubject<ConnectionState> _connStateSubject = new (ConnectionState.Opened);

        internal enum ConnectionState
        {
            Opened,
            Closing,
            Closed
        }

        static SqliteDb()
        {
            // Enable serialized, thread-safe mode.
            SQLitePCL.raw.sqlite3_config(raw.SQLITE_CONFIG_SERIALIZED);
        }
        /// <summary>
        /// Nothing is opened here; both connection kinds are created lazily on first request.
        /// </summary>
        internal SqliteDb(string path, bool shouldCreateNonExistent)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(nameof(path));
            }

            ConnectionStateChanged = _connStateSubject.AsObservable();

            Path = path;

            // The release action mirrors OpenReadWriteAsync's increment and semaphore wait, so
            // each dispose by a holder undoes one acquisition.
            _rwConn = new Lazy<CachedRwSqliteConnection>(
                () => new CachedRwSqliteConnection(this, shouldCreateNonExistent, () =>
                {
                    Interlocked.Decrement(ref _connectionsInUse);
                    _rwConnSync.Release();
                }), LazyThreadSafetyMode.PublicationOnly);

            _closeDbTask = new Lazy<Task>(async () =>
            {
                // Emitting Closing first makes new opens throw, makes OfferToCache refuse readers,
                // and flips the writer's closing flag.
                _connStateSubject.OnNext(ConnectionState.Closing);
                // No timeout: close waits as long as any caller still holds a connection.
                while (Interlocked.Read(ref _connectionsInUse) > 0)
                {
                    await Task.Delay(50                       // Poll 50ms
                    ).ConfigureAwait(false);
                }
                while (_roConnPool.TryTake(out var conn))
                {
                    conn.Close();
                }

                // A writer that was never created has nothing to checkpoint or close.
                if (_rwConn.IsValueCreated)
                {
                    // Taken and never released, so no writer can be handed out once close reaches
                    // this point.
                    await _rwConnSync.WaitAsync().ConfigureAwait(false);
                    var conn = _rwConn.Value;

                    //
                    // Prereq for guaranteeing single wal
                    try
                    {
                        // A FULL checkpoint copies WAL content back into the main database file.
                        var _ = conn.ExecuteScalar<int>("PRAGMA wal_checkpoint(FULL);");
                    }
                    catch (Exception)
                    {
                        // May be a bug occurring when the wal is empty (ignorable)
                    }

                    conn.Close();
                }

                // The manager drops its cache entry on this emission.
                _connStateSubject.OnNext(ConnectionState.Closed);
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        internal IObservable<ConnectionState> ConnectionStateChanged { get; }
        internal string Path { get; }

        internal int NumCachedReadOnlyConnections => _roConnPool.Count;

        /// <summary>
        /// The count is raised before a reader is taken, so a close that starts meanwhile still
        /// waits for this reader; a failed new connection undoes the count.
        /// </summary>
        public SQLiteConnection OpenRead()
        {
            if (_connStateSubject.Value != ConnectionState.Opened)
            {
                throw new InvalidOperationException("Attempting to acquire a RO conn after calling for db close");
            }
            Interlocked.Increment(ref _connectionsInUse);

            if (_roConnPool.TryTake(out var conn))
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

        // Create or Update
        public async Task<SQLiteConnection> OpenReadWriteAsync()
        {

            // The state check comes before the wait, so a caller already queued on the semaphore
            // when close begins can still receive the writer.
            if (_connStateSubject.Value != ConnectionState.Opened)
            {
                throw new InvalidOperationException("Attempting to acquire a RW conn after calling for db close");
            }
            // Every holder gets the same connection instance, so holders run strictly one after
            // another until each disposes it.
            await _rwConnSync.WaitAsync().ConfigureAwait(false);

            Interlocked.Increment(ref _connectionsInUse);

            try
            {
                // The first call opens the file here, setting page size and WAL mode; on failure
                // both the count and the semaphore are undone.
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

        /// <summary>
        /// Type check ensures VACUUM runs only on the shared writer, never on a pooled readonly
        /// connection.
        /// </summary>
        internal static void Vacuum(SQLiteConnection rw)
        {
            if (rw is not CachedRwSqliteConnection)
            {
                throw new InvalidOperationException("VACUUM must only be called using the RW conn");
            }
            rw.Execute("VACUUM;");
        }

        /// <summary>
        /// Called from a reader's Dispose; the count drops whether or not the reader is kept, and
        /// false tells the caller to really close it.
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

        /// <summary>
        /// Opened ReadOnly with SharedCache; disposing offers it back to the pool rather than
        /// closing the native handle.
        /// </summary>
        internal class CacheableReadonlySqliteConnection : SQLiteConnection
        {
            private readonly SqliteDb _db;

            internal CacheableReadonlySqliteConnection(SqliteDb db)
                : base(
                    db.Path,
                    SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache,
                    storeDateTimeAsTicks: true)
            {
                _db = db;
            }

            /// <summary>
            /// When the pool accepts the reader, base disposal is skipped so the handle stays open
            /// for reuse; finalizer calls (disposing false) do nothing.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && !_db.OfferToCache(this))
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Single writer per SqliteDb; it stays open across holders and really closes only once the
        /// database is closing.
        /// </summary>
        private sealed class CachedRwSqliteConnection : SQLiteConnection
        {
            private readonly Action _releaseAndCache;
            private readonly IDisposable _connectionStateSubscription;
            /// <summary>
            /// Updated by the state subscription; because the subject replays its current value, it
            /// is set as soon as the subscription is made.
            /// </summary>
            private bool _dbClosing;
            private readonly SqliteDb _db;
            internal CachedRwSqliteConnection(
                SqliteDb db,
                bool shouldCreateNonExistent,
                Action releaseAction)
                : base(
                    db.Path,
                    shouldCreateNonExistent
                        ? SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.PrivateCache | SQLiteOpenFlags.Create
                        : SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.PrivateCache,
                    storeDateTimeAsTicks: true)
            {
                _db = db;
                _connectionStateSubscription = db.ConnectionStateChanged.Subscribe(state => { _dbClosing = state != ConnectionState.Opened; });
                _releaseAndCache = releaseAction;

                // Set before switching to WAL, since SQLite will not change the page size of a
                // database already in WAL mode.
                Execute($"PRAGMA page_size={PageSize}");
                // WAL lets the readonly connections keep reading while the writer commits.
                _ = ExecuteScalar<int>("PRAGMA journal_mode=wal;");
            }

            protected override void Dispose(bool disposing)
            {
                // Once closing, only a writer still held by a caller is released, so the close can
                // go on; the close itself runs with none in use and is not released.
                if (disposing && (!_dbClosing || Interlocked.Read(ref _db._connectionsInUse) > 0))
                {
                    _releaseAndCache();
                }

                // While closing, the native connection and the state subscription are both
                // released; otherwise the writer stays open for the next holder.
                if (_dbClosing)
                {
                    _connectionStateSubscription.Dispose();
                    base.Dispose(true);
                }
            }
        }
    }
}
