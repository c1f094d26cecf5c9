/*
 * Exercises the user data store that Userdata.Create builds on a folder, which keeps its playlists
 * in userData.db there. Each test checks that what is written survives closing and reopening.
 * Every test gets its own temporary folder, deleted on Dispose. ReopenAsync closes the manager's
 * entry for the file and builds a new Userdata on the same folder, so values are read back from
 * disk rather than from live objects. Two tests write a version 6 database by hand with
 * UserDataSchemaV6's scripts and let the store upgrade it. One of them compares the result with a
 * freshly created database through Schema.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Services.Schemas;
using SQLite;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class UserdataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into a folder of its own.
        /// </summary>
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("userdata-");

        /// <summary>
        /// Deletes the folder recursively, with the database and every imported file the test wrote
        /// into it.
        /// </summary>
        public void Dispose() => _folder.Delete(true);

        private static TimeSpan S(int seconds) => TimeSpan.FromSeconds(seconds);

        /// <summary>
        /// Closing first makes the new Userdata read the file afresh. Single throws unless the
        /// folder holds exactly one playlist.
        /// </summary>
        private async Task<IPlaylist> ReopenAsync(DirectoryInfo folder)
        {
            await SqliteDbManager.Current.CloseAsync(Path.Combine(folder.FullName, "userData.db"));
            return (await Userdata.Create(folder).PlaylistCollection.Playlists.FirstAsync()).Single();
        }

        [Fact]
        public async Task PlaylistKeepsItsItemsAndEditsAcrossReopening()
        {
            var playlists = Userdata.Create(_folder).PlaylistCollection;
            // The name is given with surrounding spaces. Because "Study" is then refused as a
            // duplicate, names are compared after trimming.
            var playlist = await playlists.CreatePlaylistAsync(" Study ");
            var other = await playlists.CreatePlaylistAsync("Other");
            // A duplicate name makes CreatePlaylistAsync return null rather than throw.
            Assert.Null(await playlists.CreatePlaylistAsync("Study"));
            Assert.Equal(RenameResult.NameTaken, await other.RenameAsync("Study"));
            Assert.Equal(RenameResult.InvalidName, await other.RenameAsync(" "));
            Assert.Equal(RenameResult.Success, await playlist.RenameAsync("Meeting"));
            await other.DeleteAsync();
            // The list drops the deleted playlist once its Deleted signal has gone round.
            await playlists.Playlists.FirstAsync(list => list.Count() == 1).Timeout(S(5));

            // Items are added in the order document, Bible chapter, mediator, independent file, so
            // the photo is last until it is reordered.
            var document = await playlist.AddDocumentPlaylistItemAsync(new PublicationLocation(0, "w", 20240100), new DocumentLocation(0, 2024123, null),
                new[] { new PlaylistItemParagraphMarker(new[] { new PlaylistItemMarkerParagraphRange(2024123, 3, 2, 0) }, "Paragraph 3", S(10), S(20), S(1)) },
                PlaybackMediaType.Video, "Article", EndAction.Continue, TimeSpan.FromMinutes(5));
            await playlist.AddBiblePlaylistItemAsync(new PublicationLocation(0, "nwt", null), new BibleChapterLocation(19, 23),
                new[] { new PlaylistItemVerseMarker(19023001, "Verse 1", S(0), S(8), S(0)) }, PlaybackMediaType.Audio, "Psalm 23", null, EndAction.Stop, TimeSpan.FromMinutes(2));
            var song = await playlist.AddMediatorPlaylistItemAsync(new MediatorLocation(0, "sjj", null, null, 3), PlaybackMediaType.Video, "Song 3", EndAction.Continue, TimeSpan.FromMinutes(3));
            // The independent item copies the stream's three bytes into a file of its own and
            // keeps the thumbnail stream apart from it.
            var photo = await playlist.AddIndependentPlaylistItemAsync(new MemoryStream(new byte[] { 1, 2, 3 }), "photo.jpg", "image/jpeg", "Photo", EndAction.Freeze, S(10),
                new Thumbnail(new MemoryStream(new byte[] { 9 }), "image/jpeg"));

            string cover = null;
            // While the subscription lasts, cover holds the latest path CoverImagePath has pushed.
            using (playlist.CoverImagePath.Subscribe(path => cover = path))
            {
                // Picking the reorder option at Position 0 moves the photo to the front. That
                // gives the order Photo, Article, Psalm 23, Song 3, which is checked again after
                // reopening.
                await (await photo.GetReorderOptionsAsync()).Single(option => option.Position == 0).SelectAsync();
                // The cover follows the item that is first now, not the one that was first before.
                await document.SetThumbnailAsync(new Thumbnail(new MemoryStream(new byte[] { 7 }), "image/png"));
                Assert.Equal(await photo.ThumbnailFilePath.FirstAsync(), cover);
            }
            // A start trim of 5 s and an end trim of 60 s, read back from items[1] after the
            // reopen.
            await document.TrimAsync(S(5), S(60));
            await song.SetEndActionAsync(EndAction.Repeat);

            var reopened = await ReopenAsync(_folder);
            Assert.Equal("Meeting", await reopened.Name.FirstAsync());
            var items = await reopened.PlaylistItems.FirstAsync();
            // Labels are awaited together, but WhenAll keeps the playlist's order in its result.
            Assert.Equal(new[] { "Photo", "Article", "Psalm 23", "Song 3" }, await Task.WhenAll(items.Select(item => item.Label.FirstAsync().ToTask())));
            Assert.Equal((S(5), S(60)), (await items[1].StartTrimOffset.FirstAsync(), await items[1].EndTrimOffset.FirstAsync()));
            Assert.Equal(new[] { EndAction.Freeze, EndAction.Continue, EndAction.Stop, EndAction.Repeat }, await Task.WhenAll(items.Select(item => item.EndAction.FirstAsync().ToTask())));
            var range = items[1].ParagraphMarkers.Single().Ranges.Single();
            // The range's fields are unsigned, hence the u suffixes. The first three arguments
            // given to PlaylistItemMarkerParagraphRange come back as document id, start index and
            // count; the fourth is not checked.
            Assert.Equal((2024123u, 3u, 2u), (range.MepsDocumentId, range.StartParagraphIndex, range.ParagraphCount));
            Assert.Equal(19023001u, items[2].VerseMarkers.Single().VerseId);
            // The photo comes back as Image although no media type was passed for it; the other
            // items keep the PlaybackMediaType they were added with.
            Assert.Equal(new[] { PlaybackMediaType.Image, PlaybackMediaType.Video, PlaybackMediaType.Audio, PlaybackMediaType.Video }, items.Select(item => item.MediaType));

            var map = await reopened.LocationMap.FirstAsync();
            // Assert.Same shows the map holds the very objects in PlaylistItems, found by
            // locations built anew, so lookup depends on the locations' value equality.
            Assert.Same(items[1], map.ItemsByDocument[new DocumentLocation(0, 2024123, null)].Single());
            Assert.Same(items[2], map.ItemsByBibleChapter[new BibleChapterLocation(19, 23)].Single());
            Assert.Same(items[3], map.ItemsByMediatorLocation[new MediatorLocation(0, "sjj", null, null, 3)].Single());
            // Two entries, matching the two PublicationLocation arguments given to the document
            // and Bible items.
            Assert.Equal(2, map.ItemsByPublication.Count);
            var file = map.ItemsByIndependentUri.Single().Key;
            // The key of an independent item is a file URI whose local file holds the bytes of the
            // imported stream.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file.LocalPath));
        }

        [Fact]
        public async Task DatabaseUpgradedFromVersion6EqualsANewOneAndKeepsItsPlaylists()
        {
            // The hand-made version 6 file goes where Userdata looks for its database, before any
            // Userdata has opened it.
            var path = Path.Combine(_folder.FullName, "userData.db");
            using (var old = new SQLiteConnection(path))
            {
                foreach (var script in UserDataSchemaV6.UserDataCreateScripts)
                    old.Execute(script);
                // Hand-written rows: a tag of Type 2, a location, a media row using it, an item, a
                // child row with the base duration in ticks, and a TagMap entry that puts the item
                // in the tag at position 0. The tag is the only candidate for the single playlist
                // ReopenAsync expects.
                old.Execute("INSERT INTO Tag (TagId, Type, Name) VALUES (5, 2, 'Old')");
                old.Execute("INSERT INTO Location (LocationId, DocumentId, KeySymbol, MepsLanguage, Type) VALUES (1, 1102023, 'lff', 0, 0)");
                old.Execute("INSERT INTO PlaylistMedia (PlaylistMediaId, MediaType, LocationId) VALUES (1, 1, 1)");
                // The insert is positional, so it depends on the column order the V6 scripts give
                // PlaylistItem.
                old.Execute("INSERT INTO PlaylistItem VALUES (1, 'Lesson', 0, NULL, NULL, 0, NULL, 1)");
                // 90 s is stored as 900,000,000 ticks and must come back as BaseDuration.
                old.Execute("INSERT INTO PlaylistItemChild (BaseDurationTicks, PlaylistItemId) VALUES (?, 1)", S(90).Ticks);
                old.Execute("INSERT INTO TagMap (PlaylistItemId, TagId, Position) VALUES (1, 5, 0)");
                // With user_version 6 the store treats the file as version 6 and upgrades it on
                // open.
                old.Execute("PRAGMA user_version = 6");
            }

            var item = (await (await ReopenAsync(_folder)).PlaylistItems.FirstAsync()).Single();
            // The row's MediaType 1 comes back as Video, and the child row's ticks come back as
            // BaseDuration.
            Assert.Equal((S(90), PlaybackMediaType.Video), (item.BaseDuration, item.MediaType));
            // A write after the upgrade shows the upgraded tables accept edits.
            await item.RenameAsync("Lesson 1");

            var fresh = Directory.CreateTempSubdirectory("userdata-");
            try
            {
                // Awaiting the first playlist list makes sure the fresh database has been created
                // before its schema is read.
                await Userdata.Create(fresh).PlaylistCollection.Playlists.FirstAsync();
                // Both files must agree on user_version and on every sqlite_master entry, so the
                // upgrade has to produce the same tables, indexes and SQL as a new database, apart
                // from whitespace, comments and double quotes.
                Assert.Equal(Schema(Path.Combine(fresh.FullName, "userData.db")), Schema(path));
            }
            finally
            {
                // The fresh database is closed before its folder is deleted, so the file is not
                // left open under the deletion.
                await SqliteDbManager.Current.CloseAsync(Path.Combine(fresh.FullName, "userData.db"));
                fresh.Delete(true);
            }
        }

        [Fact]
        public async Task AnImportedItemWhoseFileIsGoneStillMapsIntoTheMediaFolder()
        {
            var playlist = await Userdata.Create(_folder).PlaylistCollection.CreatePlaylistAsync("Photos");
            await playlist.AddIndependentPlaylistItemAsync(new MemoryStream(new byte[] { 1, 2, 3 }), "photo.jpg", "image/jpeg", "Photo", EndAction.Freeze, S(10),
                new Thumbnail(new MemoryStream(new byte[] { 9 }), "image/jpeg"));
            // The imported file is deleted outside the store, which still has its row.
            File.Delete((await playlist.LocationMap.FirstAsync()).ItemsByIndependentUri.Single().Key.LocalPath);

            var map = await (await ReopenAsync(_folder)).LocationMap.FirstAsync();
            var file = map.ItemsByIndependentUri.Single().Key;
            // After reopening, the item's URI still points straight into the userdata folder, even
            // though no file is there any more.
            Assert.Equal(_folder.FullName, Path.GetDirectoryName(file.LocalPath));
            Assert.False(File.Exists(file.LocalPath));
        }

        [Fact]
        public async Task DatabaseWithAnEmptyLastModifiedUpgradesAndGetsOneLastModified()
        {
            var path = Path.Combine(_folder.FullName, "userData.db");
            using (var old = new SQLiteConnection(path))
            {
                foreach (var script in UserDataSchemaV6.UserDataCreateScripts)
                    old.Execute(script);
                // An empty LastModified table is the case under test.
                old.Execute("DELETE FROM LastModified");
                old.Execute("PRAGMA user_version = 6");
            }

            await Userdata.Create(_folder).PlaylistCollection.Playlists.FirstAsync();
            await SqliteDbManager.Current.CloseAsync(path);
            using var db = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly);
            // After the upgrade exactly one LastModified row exists.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM LastModified"));
        }

        /// <summary>
        /// user_version and the sqlite_master rows, the SQL read without comments, spaces and quotes.
        /// </summary>
        private static string[] Schema(string path)
        {
            using var db = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly);
            // ORDER BY type, name lets two arrays be compared element by element, with
            // user_version always first. Sql is null for automatic indexes, hence the empty
            // string. The regex strips line comments, all whitespace and double quotes, so CREATE
            // TABLE "Note" (Id INTEGER) becomes CREATETABLENote(IdINTEGER).
            return db.Query<MasterRow>("SELECT type, name, tbl_name AS TableName, sql FROM sqlite_master ORDER BY type, name")
                .Select(row => $"{row.Type} {row.Name} {row.TableName} {Regex.Replace(row.Sql ?? "", @"--[^\n]*|\s+|""", "")}")
                .Prepend("user_version " + db.ExecuteScalar<int>("PRAGMA user_version"))
                .ToArray();
        }

        /// <summary>
        /// Rows are mapped by column name, which is why tbl_name is aliased to TableName in the
        /// query.
        /// </summary>
        private sealed class MasterRow
        {
            public string Type { get; set; }
            public string Name { get; set; }
            public string TableName { get; set; }
            public string Sql { get; set; }
        }
    }
}
