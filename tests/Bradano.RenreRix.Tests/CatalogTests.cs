/*
 * Tests the catalog client against a small HTTP server on the loopback interface that serves
 * catalog files in the layout this code calls v4. The server builds each keyframe as a SQLite
 * database from Schema plus the test's SQL and stamps it with a Revision row. It then zips the
 * database and publishes a gzipped info file and a delta index alongside it. The first test loads
 * a keyframe and queries it, applies a chain of deltas and then a replacing keyframe, re-reading
 * CurrentCatalog after each step. The second test checks refusals: a rejected keyframe, an
 * unchanged revision, a delta chain that does not fit, and deltas that fail validation or leave
 * the data inconsistent and must roll back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Catalog.Lifecycle;
using Bradano.Meps.XPlat.Sqlite;
using SQLite;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Tables the catalog reads, plus two root keys, 'bt' with id 1 and 'w' with id 2, that Pub
        /// links to by symbol. The PublicationDocument row ties document 1001 to publication 1,
        /// which is what GetPublicationsContaining(1001) finds.
        /// </summary>
        private static readonly string[] Schema =
        {
            "CREATE TABLE Revision (Level INTEGER, Created TEXT)",
            "CREATE TABLE PublicationRootKey (Id INTEGER PRIMARY KEY, Symbol TEXT, Year INTEGER, Language INTEGER)",
            "CREATE TABLE Publication (Id INTEGER PRIMARY KEY, PublicationRootKeyId INTEGER, MepsLanguageId INTEGER, PublicationTypeId INTEGER, IssueTagNumber INTEGER, Title TEXT, IssueTitle TEXT, ShortTitle TEXT, CoverTitle TEXT, UndatedTitle TEXT, UndatedReferenceTitle TEXT, Year INTEGER, Symbol TEXT, KeySymbol TEXT, Reserved INTEGER)",
            "CREATE TABLE PublicationAsset (Id INTEGER PRIMARY KEY, PublicationId INTEGER, MepsLanguageId INTEGER, Signature TEXT, Size INTEGER, ExpandedSize INTEGER, MimeType TEXT, SchemaVersion INTEGER, MinPlatformVersion INTEGER, CatalogedOn TEXT, LastUpdated TEXT, LastModified TEXT, GenerallyAvailableDate TEXT, ConventionReleaseDayNumber INTEGER)",
            "CREATE TABLE PublicationDocument (DocumentId INTEGER, PublicationId INTEGER)",
            "CREATE TABLE DatedText (PublicationId INTEGER, Class INTEGER, Start TEXT, End TEXT)",
            "INSERT INTO PublicationRootKey VALUES (1, 'bt', 2024, 0), (2, 'w', 2024, 0)",
            "INSERT INTO PublicationDocument VALUES (1001, 1)",
        };

        // One publication with its asset, as two one-line statements (a delta is split on new lines).
        private static string Pub(int id, int lang, int type, int issue, string key, string title, string lastUpdated = "'2024-01-02'") =>
            $"INSERT INTO Publication VALUES ({id}, {(key == "bt" ? 1 : 2)}, {lang}, {type}, {issue}, '{title}', '', '{title}', '', '', '', 2024, '{key}', '{key}', 0)\n" +
            $"INSERT INTO PublicationAsset VALUES ({id}, {id}, {lang}, 'sig', 100, 200, 'application/zip', 8, 1, '2024-01-01', {lastUpdated}, '2024-01-02', NULL, NULL)\n";

        /// <summary>
        /// A Bible of type 1 with NULL LastUpdated in language 0, and the same type 14 issue
        /// 20240100 in languages 0 and 3. This gives the two languages and two types that the
        /// queries below expect.
        /// </summary>
        private static readonly string Keyframe =
            Pub(1, 0, 1, 0, "bt", "Bible", lastUpdated: "NULL") + Pub(2, 0, 14, 20240100, "w", "Watchtower") + Pub(3, 3, 14, 20240100, "w", "Atalaya");

        /// <summary>
        /// A validator that accepts every asset, so the placeholder signature file passes.
        /// </summary>
        private static readonly ValidateAsset Accept = (_, __) => true;

        [Fact]
        public async Task LoadsKeyframeAppliesDeltaAndQueries()
        {
            // The first keyframe carries Revision level 1.
            using var server = new CatalogServer(Keyframe, revision: 1);
            var client = CatalogClient.CreateForWrittenLanguages(new HttpClient(), SqliteDbManager.Current);
            var dir = Directory.CreateTempSubdirectory();

            // Loading downloads the keyframe into the temporary directory, together with its
            // signature file.
            await First(client.LoadCatalog(server.Root, dir, Enumerable.Empty<PublicationAddendum>(), Accept));
            var catalog = await First(client.CurrentCatalog);
            Assert.True(File.Exists(Path.Combine(dir.FullName, "catalog.sig")));

            var languages = (await First(catalog.Languages)).ToList();
            Assert.Equal(new uint[] { 0, 3 }, languages.Select(l => l.MepsLanguageId).OrderBy(id => id));
            var english = languages.Single(l => l.MepsLanguageId == 0);
            var types = (await First(english.PublicationTypes)).ToList();
            // Compared without sorting, so the catalog must return the types in ascending order;
            // types[1] is then type 14.
            Assert.Equal(new uint[] { 1, 14 }, types.Select(t => t.Id));
            var periodical = Assert.Single(await First(types[1].Publications));
            Assert.Equal(("Watchtower", (uint?)20240100), (periodical.Title, periodical.IssueTagNumber));

            var bible = await First(english.FindPublicationWithKeySymbol("bt", null));
            // The NULL LastUpdated in the Bible's asset row must come back as a null value, not a
            // default date.
            Assert.Equal(("Bible", (DateTimeOffset?)null, (uint?)null), (bible.Title, bible.LastUpdated, bible.IssueTagNumber));
            // Matching with an uppercase "W" finds the lowercase 'w' issues in both languages, so
            // the test expects the symbol match to ignore case.
            Assert.Equal(new uint[] { 0, 3 }, (await First(catalog.GetPublicationsMatching("W", 20240100))).Select(p => p.MepsLanguageId).OrderBy(id => id));
            Assert.Equal("Bible", Assert.Single(await First(catalog.GetPublicationsContaining(1001))).Title);

            // The chain moves from revision 1 to 2. Delta 1 is empty, and delta 2 adds a February
            // issue and raises the single Revision row to level 2.
            server.Publish(revision: 2, (1, "delta-1.zip", ""), (2, "delta-2.zip", Pub(4, 0, 14, 20240200, "w", "Watchtower Feb") + "UPDATE Revision SET Level = 2"));
            var package = await First(catalog.FetchUpdates(Enumerable.Empty<PublicationAddendum>(), Accept));
            // ApplyUpdate is connectable, so AutoConnect starts the update on First's subscription
            // and First waits for it to finish.
            await First(package.DeltaUpdate.ApplyUpdate.AutoConnect());

            // CurrentCatalog is read again because the applied update yields a new catalog object.
            var current = await First(client.CurrentCatalog);
            Assert.Equal("Watchtower Feb", Assert.Single(await First(current.GetPublicationsMatching("w", 20240200))).Title);

            // A keyframe replaces the files; the reloaded catalog still reaches CurrentCatalog.
            server.PublishKeyframe(Keyframe + Pub(5, 0, 14, 20240300, "w", "Watchtower Mar"), revision: 3);
            package = await First(current.FetchUpdates(Enumerable.Empty<PublicationAddendum>(), Accept));
            // PublishKeyframe republishes the info file with an empty delta index, so only a
            // keyframe update is offered.
            Assert.Null(package.DeltaUpdate);
            await First(package.KeyframeUpdate.ApplyUpdate.AutoConnect());
            current = await First(client.CurrentCatalog);
            Assert.Equal("Watchtower Mar", Assert.Single(await First(current.GetPublicationsMatching("w", 20240300))).Title);
        }

        [Fact]
        public async Task UpdatesThatDoNotFitAreRefused()
        {
            using var server = new CatalogServer(Keyframe, revision: 1);
            var client = CatalogClient.CreateForWrittenLanguages(new HttpClient(), SqliteDbManager.Current);

            // A keyframe the validator rejects is never swapped in.
            var rejectedDir = Directory.CreateTempSubdirectory();
            // Rejecting the keyframe's signature must fail with InvalidSignature before catalog.db
            // is written into the directory.
            var refused = await Assert.ThrowsAsync<CatalogUpdateException>(() =>
                First(client.LoadCatalog(server.Root, rejectedDir, Enumerable.Empty<PublicationAddendum>(), (_, __) => false)));
            Assert.Equal(CatalogUpdateError.InvalidSignature, refused.Error);
            Assert.False(File.Exists(Path.Combine(rejectedDir.FullName, "catalog.db")));

            // A fresh directory, so this load does not meet anything left by the refused attempt.
            var catalog = await First(client.LoadCatalog(server.Root, Directory.CreateTempSubdirectory(), Enumerable.Empty<PublicationAddendum>(), Accept));
            var none = Enumerable.Empty<PublicationAddendum>();

            // Same remote revision: nothing to do.
            Assert.Null(await First(catalog.FetchUpdates(none, Accept)));

            // Deltas that do not start at the local revision: keyframe only.
            server.Publish(revision: 3, (2, "delta-2.zip", ""), (3, "delta-3.zip", "UPDATE Revision SET Level = 3"));
            // The local revision is 1 but the first delta is keyed 2, so no delta update is
            // offered.
            Assert.Null((await First(catalog.FetchUpdates(none, Accept))).DeltaUpdate);

            // A delta failing validation, and one leaving two Revision rows, are refused and roll back.
            var delta = Pub(4, 0, 14, 20240200, "w", "Watchtower Feb");
            // The same valid chain as in the first test, now paired with a validator that rejects
            // it.
            server.Publish(revision: 2, (1, "delta-1.zip", ""), (2, "delta-2.zip", delta + "UPDATE Revision SET Level = 2"));
            var badSignature = await Assert.ThrowsAsync<CatalogUpdateException>(async () =>
                await First((await First(catalog.FetchUpdates(none, (_, __) => false))).DeltaUpdate.ApplyUpdate.AutoConnect()));
            // The signature failure arrives wrapped: the outer error is DeltaFailed and the inner
            // exception is InvalidSignatureException.
            Assert.Equal((CatalogUpdateError.DeltaFailed, true), (badSignature.Error, badSignature.InnerException is InvalidSignatureException));

            // Here the delta inserts a second Revision row instead of updating the existing one.
            server.Publish(revision: 2, (1, "delta-1.zip", ""), (2, "delta-2.zip", delta + "INSERT INTO Revision VALUES (2, '2024-02-01')"));
            var twoRevisions = await Assert.ThrowsAsync<CatalogUpdateException>(async () =>
                await First((await First(catalog.FetchUpdates(none, Accept))).DeltaUpdate.ApplyUpdate.AutoConnect()));
            Assert.Equal(CatalogUpdateError.DeltaFailed, twoRevisions.Error);
            // Neither failed delta may leave the February issue behind.
            Assert.Empty(await First(catalog.GetPublicationsMatching("w", 20240200)));
        }

        /// <summary>
        /// Takes the first value and fails with TimeoutException after 30 seconds if none arrives.
        /// </summary>
        private static Task<T> First<T>(IObservable<T> source) =>
            source.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

        // Serves the v4 catalog files the test publishes from 127.0.0.1 on a free port.
        private sealed class CatalogServer : IDisposable
        {
            /// <summary>
            /// Listens on the port found by the probe in the constructor.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Keyed by absolute URL path. Concurrent because the test publishes files while Serve
            /// reads them.
            /// </summary>
            private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();

            public CatalogServer(string keyframeSql, int revision)
            {
                // Binding to port 0 lets the system choose a free port. The probe is stopped so
                // the HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Root = new Uri($"http://127.0.0.1:{port}/catalogs/publications");
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                Task.Run(Serve);
                // The manifest names "r1" as current, which is why every other file is put under
                // v4/r1.
                Put("v4/manifest.json", Encoding.UTF8.GetBytes("{\"current\": \"r1\"}"));
                PublishKeyframe(keyframeSql, revision);
            }

            public Uri Root { get; }

            // A catalog.db made with sqlite-net, zipped, with its signature file and info.
            public void PublishKeyframe(string sql, int revision)
            {
                // Each keyframe goes into its own temporary directory, so earlier databases are
                // not overwritten.
                var dbPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "catalog.db");
                using (var db = new SQLiteConnection(dbPath))
                {
                    // The SQL is split on newlines with empty entries dropped, because each Pub
                    // statement ends with one.
                    foreach (var statement in Schema.Concat(sql.Split('\n', StringSplitOptions.RemoveEmptyEntries)))
                        db.Execute(statement);
                    // The Revision row is written last, so the keyframe's level always equals the
                    // revision passed in.
                    db.Execute("INSERT INTO Revision VALUES (?, '2024-01-01T00:00:00+00:00')", revision);
                }
                // Fixed placeholder bytes that only the Accept validator lets through.
                Put("v4/r1/catalog.sig", Encoding.UTF8.GetBytes("signature"));
                Put("v4/r1/catalog.db.zip", Zip(File.ReadAllBytes(dbPath)));
                Publish(revision);
            }

            // A new catalog.info and a signed-delta index keyed by revision, each delta a zip of SQL lines.
            public void Publish(int revision, params (int revision, string name, string sql)[] deltas)
            {
                // The month in "created" comes from the revision's digit, so revision 2 gives
                // "2024-02-01T00:00:00+00:00". This holds only for revisions 1 to 9.
                Put("v4/r1/catalog.info.json.gz", Gzip($"{{\"created\": \"2024-0{revision}-01T00:00:00+00:00\", \"size\": 100000, \"revision\": {revision}, \"schema\": 4}}"));
                // Each delta becomes an entry keyed by its revision. For example, (2,
                // "delta-2.zip", …) gives "2" with nameFragment delta-2.zip.
                var index = deltas.Select(d => $"\"{d.revision}\": {{\"created\": \"2024-0{d.revision}-01\", \"nameFragment\": \"{d.name}\", \"size\": 10}}");
                Put("v4/r1/signed-delta.info.json.gz", Gzip("{" + string.Join(",", index) + "}"));
                // Each delta is served at its name fragment as a zip of its SQL text.
                foreach (var (_, name, sql) in deltas)
                    Put("v4/r1/" + name, Zip(Encoding.UTF8.GetBytes(sql)));
            }

            /// <summary>
            /// Prefixes the path with Root's path. For example, "v4/r1/catalog.sig" is stored under
            /// "/catalogs/publications/v4/r1/catalog.sig", which is how requests look it up.
            /// </summary>
            private void Put(string path, byte[] body) => _files[Root.AbsolutePath + "/" + path] = body;

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, and the loop then
                    // ends.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Known paths get their stored bytes with the default status, and any other
                    // path gets 404.
                    if (_files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                        await context.Response.OutputStream.WriteAsync(body);
                    else
                        context.Response.StatusCode = 404;
                    // Closing the response sends it and frees the context for the next request.
                    context.Response.Close();
                }
            }

            private static byte[] Gzip(string text)
            {
                var output = new MemoryStream();
                // The GZipStream must be disposed before ToArray so its final block is flushed.
                // ToArray still works on the closed MemoryStream.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(Encoding.UTF8.GetBytes(text));
                return output.ToArray();
            }

            private static byte[] Zip(byte[] content)
            {
                var output = new MemoryStream();
                // The archive holds a single entry named "content". It is disposed before ToArray
                // so the zip's directory is written.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                using (var entry = archive.CreateEntry("content").Open())
                    entry.Write(content);
                return output.ToArray();
            }

            /// <summary>
            /// Closing the listener also stops the Serve loop.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
