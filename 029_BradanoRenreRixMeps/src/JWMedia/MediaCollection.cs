/*
 * Keeps a record of installed media files in an SQLite database inside the data folder, and
 * answers lookups by media key, publication, source or sign language. Every lookup joins a
 * MediaKey row to its Media row and turns the result into a card, a VideoCard when the stored type
 * is video. Registering inserts both rows in one transaction and then reads the card back;
 * unregistering deletes every row pair matching the key and returns the file the first of them
 * pointed to. Each call opens its own connection and closes it before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Meps.JWMedia
{
    /// <summary>
    /// The installed media files, kept in media_collections.db in the data folder: a MediaKey row
    /// for each key and a Media row with what is known of its file.
    /// </summary>
    public sealed class MediaCollection : IMediaCollection
    {
        /// <summary>
        /// The trailing space lets WHERE clauses be appended directly; SELECT * brings the columns
        /// of both tables, which map onto CardRow by name.
        /// </summary>
        private const string CardsSql = "SELECT * FROM MediaKey k JOIN Media m ON m.MediaKeyId = k.MediaKeyId ";
        /// <summary>
        /// The order here must match KeyArgs, since KeyWhere and the insert pair columns with
        /// parameters by position.
        /// </summary>
        private const string KeyColumns = "KeySymbol, MepsLanguage, IssueTagNumber, MepsDocumentId, BookNumber, Track, MediaType";

        private readonly string _collectionPath;
        private readonly IMepsUnit _mepsUnit;
        private readonly IFileStorage _fileStorage;
        private readonly ISqliteDbManager _dbManager;

        public MediaCollection(string dataFolderPath, IMepsUnit mepsUnit, IFileStorage fileStorage, ISqliteDbManager dbManager = null)
        {
            _collectionPath = Path.Combine(dataFolderPath, "media_collections.db");
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _fileStorage = fileStorage ?? throw new ArgumentNullException(nameof(fileStorage));
            // When no manager is given, the shared SqliteDbManager.Current is used.
            _dbManager = dbManager ?? SqliteDbManager.Current;
        }

        public async Task<IMediaCard> GetMediaCardAsync(MediaKey mediaKey) =>
            (await SelectCardsAsync(CardsSql + KeyWhere(), KeyArgs(mediaKey)).ConfigureAwait(false)).FirstOrDefault();

        /// <summary>
        /// OfType keeps only the cards that are T, so other card types of the same publication are
        /// dropped.
        /// </summary>
        public async Task<IEnumerable<T>> GetMediaCardsAsync<T>(IPublicationKey publicationKey) where T : IMediaCard =>
            (await SelectCardsAsync(CardsSql + "WHERE k.KeySymbol = ? AND k.MepsLanguage = ? AND k.IssueTagNumber = ?",
                publicationKey.KeySymbol, publicationKey.MepsLanguage, publicationKey.IssueTagNumber).ConfigureAwait(false)).OfType<T>().ToList();

        public async Task<IEnumerable<IMediaCard>> GetMediaCardsAsync(MediaSource source) =>
            await SelectCardsAsync(CardsSql + "WHERE m.Source = ?", (int)source).ConfigureAwait(false);

        /// <summary>
        /// Reads every card and filters in memory; a card whose language _mepsUnit returns null for
        /// is left out.
        /// </summary>
        public async Task<IEnumerable<IMediaCard>> GetSignLanguageCards() =>
            (await SelectCardsAsync(CardsSql).ConfigureAwait(false))
                .Where(card => _mepsUnit.GetLanguage(card.MediaKey.MepsLanguage)?.IsSignLanguage ?? false)
                .ToList();

        public async Task<bool> CheckMediaExistsAsync(IPublicationKey publicationKey) =>
            (await GetMediaCardsAsync<IMediaCard>(publicationKey).ConfigureAwait(false)).Any();

        public async Task<IMediaCard> RegisterMediaAsync(MediaKey mediaKey, IMediaMetadata mediaMetadata, IFile file)
        {
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using (var connection = await db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                // Both inserts run in one transaction, so a MediaKey row is not left without its
                // Media row if the second insert fails.
                connection.RunInTransaction(() =>
                {
                    connection.Execute($"INSERT INTO MediaKey ({KeyColumns}) VALUES (?, ?, ?, ?, ?, ?, ?)", KeyArgs(mediaKey));
                    // last_insert_rowid() yields the MediaKeyId just assigned by the first insert
                    // on this connection, so the two statements must stay adjacent. Non-video
                    // metadata stores a FrameHeight of 0.
                    connection.Execute(
                        "INSERT INTO Media (MediaKeyId, FilePath, Title, Duration, FileSize, Checksum, DownloadUrl, ModifiedDateTime, Source, FrameHeight) " +
                        "VALUES (last_insert_rowid(), ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        file.Path, mediaMetadata.Title, mediaMetadata.Duration, mediaMetadata.FileSize, mediaMetadata.Checksum, mediaMetadata.DownloadUrl,
                        mediaMetadata.ModifiedDateTime, (int)mediaMetadata.Source, (mediaMetadata as VideoMetadata)?.FrameHeight ?? 0);
                });
            }
            // The card is read back by key through a new query rather than built from the
            // arguments.
            return await GetMediaCardAsync(mediaKey).ConfigureAwait(false);
        }

        public async Task<IFile> TryUnregisterMediaAsync(MediaKey mediaKey)
        {
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            List<CardRow> rows;
            using (var connection = await db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                // Rows are read before the deletes so their file path survives them; every row
                // with this key is removed, duplicates included.
                rows = connection.Query<CardRow>(CardsSql + KeyWhere(), KeyArgs(mediaKey));
                connection.RunInTransaction(() =>
                {
                    foreach (var row in rows)
                    {
                        // Media goes first because it references MediaKey.
                        connection.Execute("DELETE FROM Media WHERE MediaKeyId = ?", row.MediaKeyId);
                        connection.Execute("DELETE FROM MediaKey WHERE MediaKeyId = ?", row.MediaKeyId);
                    }
                });
            }
            // Null when nothing matched; otherwise the file of the first matched row, fetched
            // after the connection is closed.
            return rows.Count == 0 ? null : await _fileStorage.GetFile(rows[0].FilePath).ConfigureAwait(false);
        }

        /// <summary>
        /// Yields "WHERE k.KeySymbol IS ? AND k.MepsLanguage IS ? ..." with seven placeholders; IS
        /// rather than = lets a null KeySymbol match a stored null.
        /// </summary>
        private static string KeyWhere() => "WHERE " + string.Join(" AND ", KeyColumns.Split(", ").Select(column => $"k.{column} IS ?"));

        private static object[] KeyArgs(MediaKey key) =>
            new object[] { key.KeySymbol, key.MepsLanguage, key.IssueTagNumber, key.MepsDocumentId, key.BookNumber, key.Track, (int)key.MediaType };

        private Task<IWritableSqliteDb> OpenCollectionAsync() => _dbManager.GetReadWriteAsync(_collectionPath, new Schema());

        private async Task<List<IMediaCard>> SelectCardsAsync(string sql, params object[] args)
        {
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using var connection = db.OpenRead();
            return connection.Query<CardRow>(sql, args).Select(ToCard).ToList();
        }

        private static IMediaCard ToCard(CardRow row)
        {
            // The stored MediaType picks the card class; only video cards carry FrameHeight.
            var card = (MediaType)row.MediaType == MediaType.Video ? new VideoCard { FrameHeight = row.FrameHeight } : new MediaCard();
            // The Builder converts to MediaKey implicitly on assignment.
            card.MediaKey = new MediaKey.Builder
            {
                KeySymbol = row.KeySymbol,
                MepsLanguage = row.MepsLanguage,
                IssueTagNumber = row.IssueTagNumber,
                MepsDocumentId = row.MepsDocumentId,
                BookNumber = row.BookNumber,
                Track = row.Track,
                MediaType = (MediaType)row.MediaType
            };
            card.FilePath = row.FilePath;
            card.Title = row.Title;
            // Duration is kept as seconds in a REAL column.
            card.Duration = TimeSpan.FromSeconds(row.Duration);
            card.FileSize = row.FileSize;
            card.Checksum = row.Checksum;
            card.ModifiedDateTime = row.ModifiedDateTime;
            card.Source = (MediaSource)row.Source;
            return card;
        }

        private sealed class CardRow
        {
            public int MediaKeyId { get; set; }
            public string KeySymbol { get; set; }
            public int MepsLanguage { get; set; }
            public int IssueTagNumber { get; set; }
            public int MepsDocumentId { get; set; }
            public int BookNumber { get; set; }
            public int Track { get; set; }
            public int MediaType { get; set; }
            public string FilePath { get; set; }
            public string Title { get; set; }
            public double Duration { get; set; }
            public long FileSize { get; set; }
            public string Checksum { get; set; }
            public DateTimeOffset? ModifiedDateTime { get; set; }
            public int Source { get; set; }
            public int FrameHeight { get; set; }
        }

        private sealed class Schema : ISqliteSchemaManagement
        {
            /// <summary>
            /// Version 1 is the only schema, so upgrading has nothing to do.
            /// </summary>
            public int LatestVersion => 1;

            public Task CreateAsync(SQLiteConnection connection)
            {
                connection.Execute(
                    "CREATE TABLE MediaKey (MediaKeyId INTEGER PRIMARY KEY, KeySymbol TEXT, MepsLanguage INTEGER NOT NULL, IssueTagNumber INTEGER NOT NULL, " +
                    "MepsDocumentId INTEGER NOT NULL, BookNumber INTEGER NOT NULL, Track INTEGER NOT NULL, MediaType INTEGER NOT NULL)");
                connection.Execute(
                    "CREATE TABLE Media (MediaKeyId INTEGER PRIMARY KEY REFERENCES MediaKey (MediaKeyId), FilePath TEXT NOT NULL, Title TEXT, Duration REAL NOT NULL, " +
                    "FileSize INTEGER NOT NULL, Checksum TEXT, DownloadUrl TEXT, ModifiedDateTime INTEGER, Source INTEGER NOT NULL, FrameHeight INTEGER NOT NULL)");
                return Task.CompletedTask;
            }

            public Task UpgradeAsync(SQLiteConnection connection, int fromVersion) => Task.CompletedTask;
        }
    }
}
