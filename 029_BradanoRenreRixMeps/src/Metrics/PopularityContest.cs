using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Meps.Metrics
{
    public enum PopularitySort
    {
        /// <summary>
        /// By the number of times an item was used.
        /// </summary>
        Cardinal
    }

    /// <summary>
    /// An item by its key text (the key's ToString()); Rank 1 is the most used.
    /// </summary>
    public sealed class RankedItem
    {
        internal RankedItem(string itemKey, int rank)
        {
            ItemKey = itemKey;
            Rank = rank;
        }

        public string ItemKey { get; }
        public int Rank { get; }
    }

    /// <summary>
    /// Counts the uses (openings, first downloads) of publications and media.
    /// </summary>
    public interface IPopularityContest
    {
        Task RecordNavigationAsync(IPublicationKey publicationKey);
        Task RecordNavigationAsync(MediaKey mediaKey);

        /// <summary>
        /// The items used so far, most used first.
        /// </summary>
        Task<IEnumerable<RankedItem>> GetMostPopularItemsAsync(PopularitySort sort);
    }

    /// <summary>
    /// Keeps one row per use in popularity.db in the data folder.
    /// </summary>
    public sealed class PopularityContest : IPopularityContest
    {
        private readonly string _databasePath;
        private readonly ISqliteDbManager _dbManager;

        public PopularityContest(string dataFolderPath, ISqliteDbManager dbManager = null)
        {
            _databasePath = Path.Combine(dataFolderPath, "popularity.db");
            _dbManager = dbManager ?? SqliteDbManager.Current;
        }

        public Task RecordNavigationAsync(IPublicationKey publicationKey) => RecordAsync(publicationKey.ToString());

        public Task RecordNavigationAsync(MediaKey mediaKey) => RecordAsync(mediaKey.ToString());

        public async Task<IEnumerable<RankedItem>> GetMostPopularItemsAsync(PopularitySort sort)
        {
            var db = await OpenAsync().ConfigureAwait(false);
            using var connection = db.OpenRead();
            return connection.QueryScalars<string>("SELECT ItemKey FROM Navigation GROUP BY ItemKey ORDER BY COUNT(*) DESC, MAX(rowid) DESC")
                .Select((itemKey, index) => new RankedItem(itemKey, index + 1))
                .ToList();
        }

        private async Task RecordAsync(string itemKey)
        {
            var db = await OpenAsync().ConfigureAwait(false);
            using var connection = await db.OpenReadWriteAsync().ConfigureAwait(false);
            connection.Execute("INSERT INTO Navigation (ItemKey) VALUES (?)", itemKey);
        }

        private Task<IWritableSqliteDb> OpenAsync() => _dbManager.GetReadWriteAsync(_databasePath, new Schema());

        private sealed class Schema : ISqliteSchemaManagement
        {
            public int LatestVersion => 1;

            public Task CreateAsync(SQLiteConnection connection)
            {
                connection.Execute("CREATE TABLE Navigation (ItemKey TEXT NOT NULL)");
                return Task.CompletedTask;
            }

            public Task UpgradeAsync(SQLiteConnection connection, int fromVersion) => Task.CompletedTask;
        }
    }
}
