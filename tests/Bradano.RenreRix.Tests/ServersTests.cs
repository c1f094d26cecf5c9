/*
 * Runs the app's catalog, mediator and pub-media clients against a ContentServer that serves a
 * temporary content folder, and checks what each client derives from the files placed there. Each
 * test writes plain files with Add or builds publication packages with AddJwpub before calling a
 * client, so the server's answers reflect exactly that folder. The constructor finds a free
 * loopback port, builds the server on it and maps a host name to it through HttpTests.MapHost.
 * Dispose stops the server, removes the mapping and deletes the folder. BySignature gives the
 * catalog client a validator that checks downloads against the server's own signature files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Android.App;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.Mediator;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.PubMedia;
using Bradano.Meps.PubMedia.Query;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Servers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Android.Net;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// The servers on a content folder each test fills, reached by the app's clients under a placeholder host
    /// that the device's HTTP handler maps to them.
    /// </summary>
    public class ServersTests : IDisposable
    {
        /// <summary>
        /// Passed wherever a client takes publication addenda and the test has none.
        /// </summary>
        private static readonly PublicationAddendum[] None = new PublicationAddendum[0];
        /// <summary>
        /// Each test instance gets its own content folder, so files from one test never reach
        /// another.
        /// </summary>
        private readonly string _content = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The Android handler is the one that applies the host mappings, so requests to _host
        /// reach the local server.
        /// </summary>
        private readonly HttpClient _http = new HttpClient(new AndroidClientHandler());
        private readonly ContentServer _server;
        private readonly string _host;

        public ServersTests()
        {
            // Port 0 lets the system pick a free port; the listener is stopped right away so the
            // server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new ContentServer(_content, port);
            // The mapped name is what the test URLs use; requests to it go to this loopback port.
            _host = HttpTests.MapHost(new Uri($"http://127.0.0.1:{port}"));
        }

        public void Dispose()
        {
            _server.Dispose();
            AndroidDevice.HostMap.TryRemove(_host, out _);
            Directory.Delete(_content, true);
        }

        /// <summary>
        /// Accepts every asset, so the mediator test does not depend on signed files.
        /// </summary>
        private sealed class AnySignature : ISignatureValidator
        {
            public bool IsSignatureValid(Stream stream, string assetName) => true;
        }

        [Fact]
        public async Task CatalogClientLoadsTheCatalogAndAppliesTheDeltaAfterAPublicationIsAdded()
        {
            // Two publications with the same symbol and issue: one in language 0 and one in 420.
            AddJwpub("w", 0, 20240100, "Watchtower January", 1001);
            AddJwpub("w", 420, 20240100, "Watchtower ASL", 1002);
            var root = new Uri($"https://{_host}/catalogs/publications");
            // The catalog's own folder; BySignature reads Pending/catalog.sig from inside it.
            var folder = Directory.CreateTempSubdirectory();
            var client = CatalogClient.CreateForWrittenLanguages(_http, SqliteDbManager.Current);

            // LoadCatalog downloads the catalog and validates it through BySignature before the
            // catalog is returned.
            var catalog = await First(client.LoadCatalog(root, folder, None, BySignature(folder)));
            Assert.Equal("Watchtower January", Assert.Single(await First(catalog.GetPublicationsMatching("w", 20240100))).Title);
            // Document id 1001 belongs only to the January issue, so exactly one publication
            // contains it.
            Assert.Single(await First(catalog.GetPublicationsContaining(1001)));
            // The sign-language publication is in the sl catalog only.
            var signed = await First(CatalogClient.CreateForSignLanguages(_http, SqliteDbManager.Current)
                .LoadCatalog(root, Directory.CreateTempSubdirectory(), None, (_, __) => true));
            // Each client sees only its own side: language 0 in the written catalog and 420 in the
            // sign catalog.
            Assert.Equal((0u, 420u), (Assert.Single(await First(catalog.Languages)).MepsLanguageId, Assert.Single(await First(signed.Languages)).MepsLanguageId));

            // Added after the first load, so the server's next delta carries it.
            AddJwpub("w", 0, 20240200, "Watchtower February", 1003);
            var package = await First(catalog.FetchUpdates(None, BySignature(folder)));
            // AutoConnect subscribes to the update when First subscribes, and the update is
            // applied before its first value arrives.
            await First(package.DeltaUpdate.ApplyUpdate.AutoConnect());

            // After the delta, CurrentCatalog yields the updated catalog, not the one loaded
            // above.
            var current = await First(client.CurrentCatalog);
            Assert.Equal("Watchtower February", Assert.Single(await First(current.GetPublicationsMatching("w", 20240200))).Title);
            // A null package means the catalog is already current.
            Assert.Null(await First(current.FetchUpdates(None, BySignature(folder))));
        }

        [Fact]
        public async Task MediatorClientGetsTheCategoriesOfALanguage()
        {
            // Track 1 has two resolutions and track 2 one; Family has one video, and the ConvDay2
            // folder holds one convention release.
            Add("media/VideoOnDemand/Studio/ivt_E_1_r480P.mp4");
            Add("media/VideoOnDemand/Studio/ivt_E_1_r720P.mp4");
            Add("media/VideoOnDemand/Studio/ivt_E_2_r720P.mp4");
            Add("media/VideoOnDemand/Family/fam_E_1_r720P.mp4");
            Add("media/ConvReleases/ConvDay2/cr_E_1_r720P.mp4");
            // The signature check accepts everything, and the base URL is read through the
            // delegate on each request.
            var client = MediatorClient.Create(_http, () => $"https://{_host}", Directory.CreateTempSubdirectory().FullName, 1.0, new AnySignature());

            // Exactly one content entry is offered for language E.
            var found = Assert.Single((await client.GetContentAvailabilityAsync(new HashSet<string> { "E" }, false)).AvailableContents);
            // Downloads that language's data through the locator just found, with no addenda.
            var update = await client.UpdateLanguagesAsync(new HashSet<ILanguageDataLocator> { found.Locator }, new HashSet<MediaAddendum>(), false);
            Assert.Equal(UpdateResult.Succeeded, Assert.Single(update).Result);

            Assert.Equal("English", Assert.Single(client.GetLocallyAvailableLanguages()).Name);
            var video = client.GetRootCategory("E", CategoryType.VideoOnDemand);
            // The subcategories are checked in this order, so Subcategories[1] below is Studio.
            Assert.Equal(new[] { "Family", "Studio" }, video.Subcategories.Select(category => category.Key));
            // Both resolutions of track 1 are one item.
            Assert.Equal(new[] { ("pub-ivt_1_VIDEO", 2), ("pub-ivt_2_VIDEO", 1) },
                client.GetMediaItems(video.Subcategories[1]).Select(item => (item.LanguageAgnosticNaturalKey, item.Checksums.Count)));
            // The day comes from the folder: cr_E_1_r720P.mp4 under ConvDay2 gives day 2.
            Assert.Equal(new[] { 2 }, client.GetDaysWithConventionReleases("E"));

            // Nothing changed: the catalog's ETag makes it current.
            var again = Assert.Single((await client.GetContentAvailabilityAsync(new HashSet<string> { "E" }, false)).AvailableContents);
            // The second request for the same language reports the content as already up to date.
            Assert.Equal(ContentAvailabilityStatus.AlreadyUpToDate, again.ContentStatus);
        }

        [Fact]
        public async Task PubMediaQueryReturnsTheFilesPresentForAPublication()
        {
            // Only track 1 gets its own body, so its download can be told apart; the other files
            // hold their relative paths.
            Add("media/Audio/Songs/sjj_E_001.mp3", "song one");
            Add("media/Audio/Songs/sjj_E_002.mp3");
            Add("media/VideoOnDemand/Songs/sjj_E_001_r720P.mp4");
            // Another symbol that starts with sjj; it is not among the results checked below.
            Add("media/Audio/Songs/sjjm_E_001.mp3");
            // Issue 0 gives the file name sjj_E.jwpub, the publication the queries below ask for.
            AddJwpub("sjj", 0, 0, "Sing Out Joyfully", 1102016);
            var client = PubMediaClient.Create(_http, () => $"https://{_host}");

            var all = (await client.QueryBuilder.BuildForPublication("sjj", "E", "E").GetMediaFilesAsync()).Payload;
            // Both songs of the symbol are listed as audio, titled by their file names without
            // extension.
            Assert.Equal(new[] { "sjj_E_001", "sjj_E_002" }, all[FileFormat.Audio].Select(file => file.Title));
            Assert.Equal(("720p", "Sing Out Joyfully"), (Assert.Single(all[FileFormat.Video]).Label, Assert.Single(all[FileFormat.Jwpub]).Title));

            var track = (await client.QueryBuilder.BuildForTrack("sjj", "E", "E", 1, null, FileFormat.Audio).GetMediaFilesAsync()).Payload;
            // Fetching the returned URL yields the track's own body, which shows the URL points at
            // that file.
            Assert.Equal("song one", await _http.GetStringAsync(Assert.Single(track[FileFormat.Audio]).File.DownloadUrl));
            // No file exists for this issue, so the query reports the server's 404 as an error.
            var missing = await client.QueryBuilder.BuildForPublication("sjj", "E", "E", 20240100).GetMediaFilesAsync();
            Assert.Equal(HttpStatusCode.NotFound, missing.Error.StatusCode);
        }

        /// <summary>
        /// Waits for the first value; with nothing after 30 seconds the task fails with a timeout.
        /// </summary>
        private static Task<T> First<T>(IObservable<T> source) => source.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

        // Checks a download's SHA-256 against catalog.sig (downloaded first into Pending) or the delta index.
        private ValidateAsset BySignature(DirectoryInfo folder) => (stream, name) =>
        {
            // Lowercase hex of SHA-256, compared as text with the signature files. The position is
            // reset so the caller can read the stream again.
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            stream.Position = 0;
            // The catalog archive is checked against the signature the client saved in the Pending
            // folder.
            if (name.EndsWith("catalog.db.zip"))
            {
                return hash == File.ReadAllText(Path.Combine(folder.FullName, "Pending", "catalog.sig"));
            }
            // Other downloads are deltas: the gzipped index is fetched and decompressed, and an
            // entry must match both the asset's name fragment and its hash.
            using var index = new GZipStream(_http.GetStreamAsync($"https://{_host}/catalogs/publications/v4/current/signed-delta.info.json.gz").Result, CompressionMode.Decompress);
            return JObject.Parse(new StreamReader(index).ReadToEnd()).Properties().Any(delta => (string)delta.Value["nameFragment"] == name && (string)delta.Value["signature"] == hash);
        };

        /// <summary>
        /// Writes a file under the content folder, creating its folders. With no content given, the
        /// body is the relative path, so every file's body is distinct.
        /// </summary>
        private void Add(string relative, string content = null)
        {
            var path = Path.Combine(_content, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content ?? relative);
        }

        // A publication file as 028 reads it: manifest.json and the publication's database with one document.
        private void AddJwpub(string symbol, int language, int issue, string title, int documentId)
        {
            // Example: ("w", 420, 20240100) gives w_ASL_202401, and ("sjj", 0, 0) gives sjj_E.
            // Every non-zero language is named ASL.
            var name = $"{symbol}_{(language == 0 ? "E" : "ASL")}{(issue > 0 ? "_" + issue / 100 : "")}";
            // The database is built in its own temporary folder, outside the content folder the
            // server serves.
            var db = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".db");
            using (var connection = new SQLiteConnection(db))
            {
                // Applies the schema from MepsLayerTests.FindSchema; sqlite3_exec returns 0 when
                // every statement succeeds.
                Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(connection.Handle, File.ReadAllText(MepsLayerTests.FindSchema())));
                // One document per publication, carrying the given id, language and title.
                connection.Execute("INSERT INTO Document VALUES (1, ?, ?, 13, ?, NULL, NULL, NULL)", documentId, language, title);
            }
            // The manifest names the database entry and describes the publication; issued
            // publications get a different publication type from those without an issue.
            var manifest = new JwpubManifest
            {
                Name = name + ".jwpub",
                Timestamp = DateTimeOffset.UtcNow,
                Publication = new PublicationManifest
                {
                    Filename = name + ".db", Symbol = symbol, Language = language, IssueId = issue, Year = 2024, PublicationType = issue > 0 ? 14 : 4,
                    Title = title, SchemaVersion = 8, MinPlatformVersion = 1,
                },
            };
            Directory.CreateDirectory(Path.Combine(_content, "publications"));
            // The package goes under publications with a .jwpub name, holding the database and
            // manifest.json.
            using var zip = ZipFile.Open(Path.Combine(_content, "publications", name + ".jwpub"), ZipArchiveMode.Create);
            zip.CreateEntryFromFile(db, name + ".db");
            // Using declarations are disposed in reverse order, so the writer flushes its entry
            // before the archive closes.
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            writer.Write(JsonConvert.SerializeObject(manifest));
        }
    }
}
