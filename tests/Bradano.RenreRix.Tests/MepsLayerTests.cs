/*
 * Exercises the publication collection and the MEPS unit over real SQLite files. Each test copies
 * the bundled mepsunit.db into a fresh temp Data folder and opens it. MakeJwpub builds a .jwpub by
 * running the repository's publication.sql schema plus the test's INSERT statements into a new
 * database, then zipping it with a manifest and an empty picture entry named after the symbol.
 * InstallAsync then reads the manifest, extracts the package and registers it, the same steps the
 * installer takes. The tests read documents, multimedia, markers, Bible chapters and install
 * status back through the collection and unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using Bradano.Meps.Jwpub;
using Bradano.Meps.Jwpub.Cryptography;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Xunit;
using UnitData = Bradano.Meps.MepsUnit.MepsUnit;
using AppMepsUnit = Bradano.RenreRix.Meps.Unit.MepsUnit;

namespace Bradano.RenreRix.Tests
{
    public class MepsLayerTests
    {
        /// <summary>
        /// A fixed UTC timestamp; manifests one day later or earlier are built from it to test
        /// version checks.
        /// </summary>
        private static readonly DateTimeOffset Released = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// A new root for each test instance, so each test has its own collection and unit copy.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly IMepsUnit _mepsUnit;
        private readonly PublicationCollection _collection;

        public MepsLayerTests()
        {
            // As the MEPS unit provider does: the bundled unit copied into the data folder, then opened.
            var data = Directory.CreateDirectory(Path.Combine(_root, "Data")).FullName;
            var unitPath = Path.Combine(data, "mepsunit.db");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MepsUnit", "mepsunit.db"), unitPath);
            // Constructors cannot await, so .Result blocks here; the unit data and a read-only
            // connection are both opened on the copied file.
            _mepsUnit = new AppMepsUnit(UnitData.FromSqliteDbAsync(unitPath).Result, SqliteDbManager.Current.GetReadonlyAsync(unitPath).Result);
            _collection = new PublicationCollection(data, _mepsUnit);
        }

        [Fact]
        public async Task InstallsAPublicationAndReadsItsDocumentsAndMultimedia()
        {
            // One document, a video with track 1 and a picture, both linked to the document, and a
            // marker on the video placed at paragraph 2.
            var card = await InstallAsync(MakeJwpub("lv", 2, "Book", Released,
                "INSERT INTO Document VALUES (1, 1102023001, 0, 1, 'Love', 'Love', NULL, NULL);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label, KeySymbol, Track, MepsLanguageIndex) VALUES " +
                "(1, 2, 2, 'lv_E_01.mp4', 'Love', 'lv', 1, 0), (2, 3, 1, 'lv_1.jpg', 'Picture', NULL, NULL, NULL);" +
                "INSERT INTO DocumentMultimedia VALUES (1, 1, 1, NULL), (1, 2, 2, NULL);" +
                "INSERT INTO VideoMarker (VideoMarkerId, MultimediaId, Label, StartTimeTicks, DurationTicks) VALUES (1, 1, 'Paragraph 2', 100, 50);" +
                "INSERT INTO VideoMarkerLocation VALUES (1, 1, 2, NULL);"));

            // Found by the document id stored in its Document row.
            var found = Assert.Single(await _collection.GetPublicationCardsContainingDocumentAsync(1102023001));
            Assert.Equal(card.PublicationKey, found.PublicationKey);
            // The name and title come from the manifest MakeJwpub wrote: "lv_E.jwpub" and "Title
            // lv".
            Assert.Equal(("lv_E.jwpub", "Title lv", Released), (found.JwpubName, found.Title, found.LastModified));

            // Opened by the same key the card was registered under.
            var publication = await _collection.OpenPublicationAsync(new PublicationKey(0, "lv"));
            var document = Assert.Single(publication.Documents);
            Assert.Equal("Love", publication.GetViewTitle(document.MepsDocumentId));
            var video = publication.FindMultimediaForDocument(document);
            // The video row's file, track 1 and key symbol lv.
            Assert.Equal(("lv_E_01.mp4", 1, "lv"), (video.FilePath, video.Track?.Value, (string)video.KeySymbol));
            // Markers are keyed first by document id, then by the paragraph index 2 stored in
            // VideoMarkerLocation.
            var marker = Assert.Single(publication.GetMediaMarkers(document)[document.MepsDocumentId][new ParagraphIndex(2)]);
            Assert.Equal("Paragraph 2", marker.Label);
            // More than one multimedia item comes back for the marker; the image among them is the
            // picture row linked with sort position 2.
            var picture = Assert.Single(publication.GetReferencedMultimedia(marker), media => media.MultimediaType.MajorType == MajorMediaType.Image);
            Assert.Equal(2, picture.SortPosition);
            // The path resolves to the lv_1.jpg entry extracted from the package.
            Assert.True(File.Exists(publication.GetImagePath(picture)));
        }

        [Fact]
        public async Task ReadsABibleChaptersVersesWithTheUnitsBookNames()
        {
            var info = _mepsUnit.GetBibleInfos().Single(bibleInfo => bibleInfo.Name == "NWTR");
            // The NWTR ids of Psalm 23:1 and 23:2, written into VideoMarkerLocation so markers can
            // be turned back into citations.
            var (verse1, verse2) = (_mepsUnit.GetVerseId(info, 19, 23, 1), _mepsUnit.GetVerseId(info, 19, 23, 2));
            // Type 1 with category Bible: book 19 and its chapter 23 rows, with the chapter's
            // video linked to the second document.
            await InstallAsync(MakeJwpub("nwt", 1, "Bible", Released,
                "INSERT INTO Document VALUES (1, 1001061019, 0, 1, 'Psalms', NULL, NULL, NULL), (2, 1001061020, 0, 1, 'Psalm 23', NULL, NULL, NULL);" +
                "INSERT INTO BibleBook VALUES (19, 1); INSERT INTO BibleChapter VALUES (19, 23, 2);" +
                "INSERT INTO Multimedia (MultimediaId, MajorType, CategoryType, FilePath, Label) VALUES (1, 2, 2, 'nwt_19_Ps_E_023.mp4', 'Psalm 23');" +
                "INSERT INTO DocumentMultimedia VALUES (2, 1, NULL, NULL);" +
                "INSERT INTO VideoMarker (VideoMarkerId, MultimediaId, Label, StartTimeTicks, DurationTicks) VALUES (1, 1, '23:1', 0, 10), (2, 1, '23:2', 10, 10);" +
                $"INSERT INTO VideoMarkerLocation VALUES (1, 2, 1, {verse1}), (2, 2, 2, {verse2});"));

            var bible = await _collection.OpenBibleAsync(new PublicationKey(0, "nwt"));
            // Book 19 is the only book with a video.
            Assert.Equal(19, Assert.Single(bible.BooksWithVideos).Value);
            Assert.Equal("Psalm 23", bible.FindMultimediaForBibleChapter(new ChapterLocation(19, 23)).Label);
            var markers = bible.GetMediaMarkers(bible.ResolveBookNumber(19).Value, 23);
            // Markers come back keyed by verse id, in verse order.
            Assert.Equal(new[] { "23:1", "23:2" }, markers.Values.Select(marker => marker.Label));

            // The smallest and largest verse ids span 23:1–2 of a single chapter, giving one
            // citation with the singular book name "Psalm".
            var citation = Assert.Single(_mepsUnit.GetBibleChapterCitations(bible.BibleInfoForCitations, LanguageId.English, markers.Keys.Min(), markers.Keys.Max()));
            Assert.Equal(("Psalm", 23, 1, 2), (citation.BookName.StandardSingularBookName, (int)citation.ChapterLocation.ChapterNumber, citation.FirstVerseNumber, citation.LastVerseNumber));
            // The same book looked up for language id 420 has the standard name "Psalms".
            Assert.Equal("Psalms", _mepsUnit.GetBibleBook(19, info, (LanguageId)420).Names.StandardBookName);
        }

        [Fact]
        public async Task UnregisteringRemovesTheCard()
        {
            var card = await InstallAsync(MakeJwpub("lv", 2, "Book", Released, ""));
            // Subscribed before unregistering so the event cannot be missed; the task completes on
            // the first key published.
            var unregistered = _collection.PublicationUnregistered.FirstAsync().ToTask();

            // The call returns the card it removed; the later repeat returns null because nothing
            // is registered any more.
            Assert.Equal(card.PublicationKey, (await _collection.TryUnregisterPublicationAsync(card.PublicationKey)).PublicationKey);

            Assert.Equal(card.PublicationKey, await unregistered);
            Assert.Null(await _collection.GetPublicationCardAsync(card.PublicationKey));
            Assert.Empty(await _collection.GetPublicationCardsAsync());
            Assert.Null(await _collection.TryUnregisterPublicationAsync(card.PublicationKey));
        }

        [Fact]
        public async Task InstallationStatusComparesWithTheRegisteredVersion()
        {
            await InstallAsync(MakeJwpub("lv", 2, "Book", Released, ""));
            // Only the symbol and the timestamp vary between the checks below.
            JwpubManifest Manifest(string symbol, DateTimeOffset timestamp) =>
                new JwpubManifest { Timestamp = timestamp, Publication = new PublicationManifest { Symbol = symbol } };

            // The same symbol with the same timestamp is AlreadyInstalled, a later one is
            // PreviousVersionRegistered, an earlier one is NotNewerThanPreviouslyInstalled, and a
            // new symbol is Install.
            Assert.Equal(JwpubInstallationStatus.AlreadyInstalled, await _collection.CheckJwpubInstallationStatusAsync(Manifest("lv", Released)));
            Assert.Equal(JwpubInstallationStatus.PreviousVersionRegistered, await _collection.CheckJwpubInstallationStatusAsync(Manifest("lv", Released.AddDays(1))));
            Assert.Equal(JwpubInstallationStatus.NotNewerThanPreviouslyInstalled, await _collection.CheckJwpubInstallationStatusAsync(Manifest("lv", Released.AddDays(-1))));
            Assert.Equal(JwpubInstallationStatus.Install, await _collection.CheckJwpubInstallationStatusAsync(Manifest("other", Released)));

            // A newer version registers in place of the old one.
            await InstallAsync(MakeJwpub("lv", 2, "Book", Released.AddDays(1), ""));
            // Still a single card, now with the newer timestamp.
            Assert.Equal(Released.AddDays(1), Assert.Single(await _collection.GetPublicationCardsAsync()).LastModified);
        }

        [Fact]
        public void VerseIdsCountTheEditionsVersesAndCitationsSplitByChapter()
        {
            var info = _mepsUnit.GetBibleInfos().First();
            // Book 1 chapter 2 verse 1 has id 32, so chapter 1 holds 31 verses; verse 32 of that
            // chapter and chapter 51 of that book give null.
            Assert.Equal(new int?[] { 1, 32, 1534, null, null }, new[]
            {
                _mepsUnit.GetVerseId(info, 1, 1, 1), _mepsUnit.GetVerseId(info, 1, 2, 1), _mepsUnit.GetVerseId(info, 2, 1, 1),
                _mepsUnit.GetVerseId(info, 1, 1, 32), _mepsUnit.GetVerseId(info, 1, 51, 1),
            });
            // Ids 31 to 33 cross a chapter boundary, so they split into 1:31 and 2:1–2.
            Assert.Equal(new[] { (1, 31, 31), (2, 1, 2) },
                _mepsUnit.GetBibleChapterCitations(info, LanguageId.English, 31, 33).Select(c => ((int)c.ChapterLocation.ChapterNumber, c.FirstVerseNumber, c.LastVerseNumber)));
            // Book 65 is a single-chapter book in the first edition.
            Assert.True(_mepsUnit.GetBibleBook(65, info, LanguageId.English).Info.IsSingleChapter);

            Assert.True(_mepsUnit.GetLanguage("ASL").IsSignLanguage);
            // For a de-DE culture the unit picks English as the UI language.
            Assert.Equal(LanguageId.English, _mepsUnit.GetBestUiLanguage(new CultureInfo("de-DE")).Id);
            // Localized names for language 0 are keyed by language id.
            Assert.Equal("American Sign Language", _mepsUnit.GetAllLocalizedLanguageNames(0)[420]);
        }

        [Fact]
        public async Task BadFilesAndHiddenFilesFailClearly()
        {
            var noManifest = Path.Combine(_root, "x.jwpub");
            // A package holding only a database entry and no manifest.json.
            using (var zip = ZipFile.Open(noManifest, ZipArchiveMode.Create))
            {
                zip.CreateEntry("x.db");
            }
            // Reading the package without a manifest throws InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => Jwpub.GetExtractor().CreateExtractionPackageAsync(() => Task.FromResult<Stream>(File.OpenRead(noManifest))));
            Assert.Throws<NotSupportedException>(() => Deobfuscator.ForKey("catalog.53278119").Deobfuscate(new byte[] { 1 }));

            // A key with language, symbol and issue tag survives ToString and TryParse, while a
            // bare symbol does not parse.
            Assert.True(PublicationKey.TryParse(new PublicationKey(420, "w_sl", 20240100).ToString(), out var key));
            Assert.Equal(new PublicationKey(420, "w_sl", 20240100), key);
            Assert.False(PublicationKey.TryParse("nwt", out _));
        }

        private async Task<IPublicationCard> InstallAsync(string file)
        {
            // The steps of the publication installer: read the manifest, extract, register.
            var package = await Jwpub.GetExtractor().CreateExtractionPackageAsync(() => Task.FromResult<Stream>(File.OpenRead(file)));
            // Extraction goes under a Publications folder, and the folder it returns is what gets
            // registered.
            var folder = await package.ExtractToAsync(Directory.CreateDirectory(Path.Combine(_root, "Publications")));
            return await _collection.RegisterPublicationAsync(folder);
        }

        internal static string MakeJwpub(string symbol, int type, string category, DateTimeOffset timestamp, string inserts)
        {
            var name = $"{symbol}_E";
            // Each package is built in its own temp folder, so the same symbol can be built twice,
            // as the newer-version test does.
            var work = Directory.CreateTempSubdirectory().FullName;
            var db = Path.Combine(work, name + ".db");
            using (var connection = new SQLiteConnection(db))
            {
                // sqlite3_exec runs the whole schema and inserts as one script; 0 is SQLITE_OK, so
                // any failing statement fails the test.
                Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(connection.Handle, File.ReadAllText(FindSchema()) + inserts));
            }
            // BibleVersionForCitations names the NWTR edition that the Bible test takes verse ids
            // from.
            var manifest = new JwpubManifest
            {
                Name = name + ".jwpub",
                Timestamp = timestamp,
                Publication = new PublicationManifest
                {
                    Filename = name + ".db", Symbol = symbol, PublicationType = type, Categories = { category }, Title = "Title " + symbol,
                    BibleVersionForCitations = "NWTR", SchemaVersion = 5, MinPlatformVersion = 1,
                },
            };
            var file = Path.Combine(work, name + ".jwpub");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(db, name + ".db");
                using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                {
                    writer.Write(JsonConvert.SerializeObject(manifest));
                }
                // An empty entry, enough for the extracted lv_1.jpg that GetImagePath points to.
                zip.CreateEntry(symbol + "_1.jpg");
            }
            return file;
        }

        internal static string FindSchema()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test's output folder until one holds the schema script in the
            // repository layout.
            while (!File.Exists(Path.Combine(folder.FullName, "028_BradanoMepsJwpub", "data", "publication.sql")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "028_BradanoMepsJwpub", "data", "publication.sql");
        }
    }
}
