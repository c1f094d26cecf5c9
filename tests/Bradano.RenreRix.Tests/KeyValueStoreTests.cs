/*
 * Checks that KeyValueStore keeps the rows of each value type apart when built with
 * ObjectTypeKeyComposer. A DispatchProxy stands in for IFileStorage and answers only the
 * DataFolderPath getter, so any other member the store calls throws NotSupportedException.
 * FileStorage.TestInstance points the store at a temporary folder, where it keeps
 * keyValueStore.db. Song and SONG have names that differ only in case, so a type key that ignored
 * case would mix their rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Core.Cache;
using Bradano.RenreRix.Core.IO;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class KeyValueStoreTests
    {
        public sealed class Song { public string Title { get; set; } }
        public sealed class SONG { public string Title { get; set; } }

        /// <summary>
        /// The file storage the store reads its folder from; it answers DataFolderPath only.
        /// </summary>
        public class DataFolder : DispatchProxy
        {
            internal string Path;
            /// <summary>
            /// A property read arrives as a call to its getter method, get_DataFolderPath.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == "get_DataFolderPath" ? Path : throw new NotSupportedException(method.Name);
        }

        [Fact]
        public async Task ValuesOfOneTypeDoNotSeeRowsOfAnother()
        {
            var storage = DispatchProxy.Create<IFileStorage, DataFolder>();
            // DispatchProxy.Create returns an instance of DataFolder, so the cast through object
            // reaches its Path field.
            var folder = ((DataFolder)(object)storage).Path = Directory.CreateTempSubdirectory("keyvalue-").FullName;
            FileStorage.TestInstance = storage;
            var store = new KeyValueStore(new ObjectTypeKeyComposer());

            await store.InsertOrUpdateAsync("one", new Song { Title = "Song 1" });
            await store.InsertOrUpdateAsync("two", new SONG { Title = "SONG 2" });
            // Writing the same key for the same type replaces the row, so only the second Song is
            // returned.
            await store.InsertOrUpdateAsync("one", new Song { Title = "Song 1, again" });

            Assert.Equal(new[] { "Song 1, again" }, (await store.GetAllAsync<Song>()).Select(song => song.Title));
            Assert.Equal(new[] { "SONG 2" }, (await store.GetAllAsync<SONG>()).Select(song => song.Title));
            // Key "one" exists only as a Song, so asking for it as SONG finds nothing.
            Assert.Null(await store.GetAsync<SONG>("one"));
            await store.DeleteAsync<Song>("one");
            Assert.Null(await store.GetAsync<Song>("one"));
            Assert.Empty(await store.GetAllAsync<Song>());

            // The database file is handed to SqliteDbManager.Current.RemoveAsync before its folder
            // is deleted.
            await SqliteDbManager.Current.RemoveAsync(Path.Combine(folder, "keyValueStore.db"));
            Directory.Delete(folder, true);
        }
    }
}
