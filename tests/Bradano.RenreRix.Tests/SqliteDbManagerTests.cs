/*
 * Checks the shared SqliteDbManager's lifecycle for one database file, which every call names by
 * its path. The first GetReadWriteAsync runs the schema's create step. A later get with a higher
 * LatestVersion runs its upgrade step from the version stored in the file. CloseAsync waits for a
 * writer that is still open. Each test uses its own temporary folder, and a database is closed
 * before it is got again with another schema.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Sqlite;
using SQLite;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class SqliteDbManagerTests
    {
        /// <summary>
        /// A schema whose LatestVersion is set per instance, so one test can open the same file at
        /// version 1 and then at version 2. CreateAsync makes the Note table; UpgradeAsync adds a
        /// Tag column and records which version it started from.
        /// </summary>
        private sealed class Schema : ISqliteSchemaManagement
        {
            public Schema(int latest) => LatestVersion = latest;
            public int LatestVersion { get; }
            public int? UpgradedFrom;
            public Task CreateAsync(SQLiteConnection c)
            {
                c.Execute("CREATE TABLE Note (Id INTEGER PRIMARY KEY, Text TEXT)");
                return Task.CompletedTask;
            }
            public Task UpgradeAsync(SQLiteConnection c, int from)
            {
                // Recorded so the test can check that the upgrade began at the version stored by
                // the first open.
                UpgradedFrom = from;
                c.Execute("ALTER TABLE Note ADD COLUMN Tag TEXT");
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task CreatesUpgradesAndCloses()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.db");
            var db = await SqliteDbManager.Current.GetReadWriteAsync(path, new Schema(1));
            using (var rw = await db.OpenReadWriteAsync())
                rw.Execute("INSERT INTO Note (Text) VALUES (?)", "a");
            // The writer is disposed before this close, and the close comes before the file is got
            // again with a schema of LatestVersion 2.
            await SqliteDbManager.Current.CloseAsync(path);

            var v2 = new Schema(2);
            db = await SqliteDbManager.Current.GetReadWriteAsync(path, v2);
            // The upgrade ran once, from 1. The row written at version 1 survives with its new Tag
            // column null, and the stored version is now 2.
            Assert.Equal(1, v2.UpgradedFrom);
            using (var ro = db.OpenRead())
            {
                Assert.Equal(2, ro.GetUserVersion());
                Assert.Equal("a", ro.ExecuteScalar<string>("SELECT Text FROM Note WHERE Tag IS NULL"));
            }
            // RemoveAsync removes the file as well as closing the database.
            await SqliteDbManager.Current.RemoveAsync(path);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task CloseWaitsForAHeldWriterAndThenEnds()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.db");
            var db = await SqliteDbManager.Current.GetReadWriteAsync(path, new Schema(1));
            var rw = await db.OpenReadWriteAsync();
            // The close is started while rw is still open and is not awaited yet.
            var closing = SqliteDbManager.Current.CloseAsync(path);
            await Task.Delay(100);
            // After 100 ms the close is still pending, because the open writer holds it back.
            Assert.False(closing.IsCompleted);
            // Once closing has begun, a new writer is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.OpenReadWriteAsync());
            rw.Dispose();
            // Disposing the writer lets the close finish. Racing it against a 5 s delay turns a
            // hang into a failed assertion instead of a blocked test.
            Assert.Same(closing, await Task.WhenAny(closing, Task.Delay(5000)));
        }
    }
}
