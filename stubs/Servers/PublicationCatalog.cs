// Stands in for the publication catalog host (its v4 files): a catalog.db built from the publication files in
// the content folder, with a new revision and a signed delta each time they change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bradano.Meps.Jwpub;
using Bradano.Meps.Jwpub.Manifest;
using Newtonsoft.Json.Linq;
using SQLite;

namespace Bradano.RenreRix.Servers
{
    internal sealed class PublicationCatalog
    {
        // The tables and columns the app's catalog queries read, plus the name each publication file is served under.
        private static readonly string[] Schema =
        {
            "CREATE TABLE Revision (Level INTEGER, Created TEXT)",
            "CREATE TABLE PublicationRootKey (Id INTEGER PRIMARY KEY, Symbol TEXT, Year INTEGER, Language INTEGER)",
            "CREATE TABLE Publication (Id INTEGER PRIMARY KEY, PublicationRootKeyId INTEGER, MepsLanguageId INTEGER, PublicationTypeId INTEGER, IssueTagNumber INTEGER, Title TEXT, IssueTitle TEXT, ShortTitle TEXT, CoverTitle TEXT, UndatedTitle TEXT, UndatedReferenceTitle TEXT, Year INTEGER, Symbol TEXT, KeySymbol TEXT, Reserved INTEGER)",
            "CREATE TABLE PublicationAsset (Id INTEGER PRIMARY KEY, PublicationId INTEGER, MepsLanguageId INTEGER, Signature TEXT, Size INTEGER, ExpandedSize INTEGER, MimeType TEXT, SchemaVersion INTEGER, MinPlatformVersion INTEGER, CatalogedOn TEXT, LastUpdated TEXT, LastModified TEXT, GenerallyAvailableDate TEXT, ConventionReleaseDayNumber INTEGER, NameFragment TEXT)",
            "CREATE TABLE PublicationDocument (DocumentId INTEGER, PublicationId INTEGER)",
            "CREATE TABLE DatedText (PublicationId INTEGER, Class INTEGER, Start TEXT, End TEXT)",
            "CREATE TABLE AvailableBibleBook (PublicationId INTEGER, Book INTEGER)",
            "CREATE TABLE PublicationAttribute (Id INTEGER PRIMARY KEY, Name TEXT)",
            "CREATE TABLE PublicationAttributeMap (PublicationId INTEGER, PublicationAttributeId INTEGER)",
            "CREATE TABLE ImageAsset (Id INTEGER PRIMARY KEY, Width INTEGER, Height INTEGER, NameFragment TEXT, Size INTEGER, MimeType TEXT)",
            "CREATE TABLE PublicationAssetImageMap (PublicationAssetId INTEGER, ImageAssetId INTEGER)",
            "CREATE TABLE CuratedAsset (PublicationAssetId INTEGER, ListType INTEGER, SortOrder INTEGER)",
        };

        private readonly string _contentFolder;
        private readonly string _state;
        private readonly Func<int, bool> _holdsLanguage;
        private readonly object _gate = new object();
        private string _scanned;

        /// <summary>
        /// The catalog keeps its database, its zip and signature and its deltas in .state/catalog/NAME of the content folder.
        /// </summary>
        internal PublicationCatalog(string contentFolder, string name, Func<int, bool> holdsLanguage)
        {
            _contentFolder = contentFolder;
            _state = Directory.CreateDirectory(Path.Combine(contentFolder, ".state", "catalog", name)).FullName;
            _holdsLanguage = holdsLanguage;
        }

        private sealed class Row
        {
            public long Id { get; set; }
            public long Number { get; set; }
            public string Text { get; set; }
            public string Other { get; set; }
        }

        internal Reply Answer(string file)
        {
            lock (_gate)
            {
                var level = Refresh();
                var zip = Path.Combine(_state, "catalog.db.zip");
                switch (file)
                {
                    case "manifest.json":
                        // manifest.json always names a single catalog folder, current, whatever
                        // name this catalog was created with.
                        return Reply.Json(new JObject { ["current"] = "current" });
                    case "catalog.info.json.gz":
                        // The schema number is fixed at 4. The revision and created time come from
                        // the Revision row that Refresh keeps.
                        return Reply.Gzip(new JObject { ["created"] = level.Text, ["size"] = new FileInfo(zip).Length, ["revision"] = level.Number, ["schema"] = 4 }.ToString());
                    case "signed-delta.info.json.gz":
                        // Keyed by the revision each delta brings the catalog to.
                        var deltas = new JObject();
                        foreach (var delta in Directory.GetFiles(_state, "delta-*.zip"))
                        {
                            deltas[Path.GetFileNameWithoutExtension(delta).Substring("delta-".Length)] = new JObject
                            {
                                ["created"] = new DateTimeOffset(File.GetLastWriteTimeUtc(delta)).ToString("o"), ["nameFragment"] = Path.GetFileName(delta),
                                ["size"] = new FileInfo(delta).Length, ["signature"] = Reply.Sha256(delta),
                            };
                        }
                        return Reply.Gzip(deltas.ToString());
                    default:
                        // catalog.sig, catalog.db.zip and delta-N.zip, read now so that a later change cannot tear them.
                        var path = Path.Combine(_state, file);
                        return file != "catalog.db" && File.Exists(path) ? new Reply(File.ReadAllBytes(path), null, ContentServer.MimeType(path)) : null;
                }
            }
        }

        /// <summary>
        /// Brings the catalog in line with the publication files: removes the rows of files gone or changed, adds
        /// the new ones, and keeps the statements as the delta to the next revision. Returns the revision.
        /// </summary>
        private Row Refresh()
        {
            var folder = Path.Combine(_contentFolder, "publications");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jwpub", SearchOption.AllDirectories).OrderBy(f => f).ToList() : new List<string>();
            var scan = string.Join("\n", files.Select(f => $"{f}|{new FileInfo(f).Length}|{File.GetLastWriteTimeUtc(f).Ticks}"));
            var dbPath = Path.Combine(_state, "catalog.db");
            var lines = new List<string>();
            using (var db = new SQLiteConnection(dbPath))
            {
                if (scan != _scanned)
                {
                    if (db.GetTableInfo("Revision").Count == 0)
                    {
                        Array.ForEach(Schema, statement => db.Execute(statement));
                        db.Execute("INSERT INTO Revision VALUES (0, ?)", DateTimeOffset.UtcNow.ToString("o"));
                    }
                    var present = files.Select(f => (Path: f, Fragment: Path.GetRelativePath(_contentFolder, f).Replace('\\', '/'), Signature: Reply.Sha256(f))).ToList();
                    var cataloged = db.Query<Row>("SELECT PublicationId AS Id, NameFragment AS Text, Signature AS Other FROM PublicationAsset");
                    db.BeginTransaction();
                    foreach (var gone in cataloged.Where(asset => !present.Any(file => file.Fragment == asset.Text && file.Signature == asset.Other)))
                    {
                        Remove(db, lines, gone.Id);
                    }
                    foreach (var added in present.Where(file => !cataloged.Any(asset => file.Fragment == asset.Text && file.Signature == asset.Other)))
                    {
                        Add(db, lines, added.Path, added.Fragment, added.Signature);
                    }
                    if (lines.Count > 0)
                    {
                        var revision = db.ExecuteScalar<long>("SELECT Level FROM Revision") + 1;
                        Run(db, lines, $"UPDATE Revision SET Level = {revision}, Created = {Literal(DateTimeOffset.UtcNow.ToString("o"))}");
                        WriteZip(Path.Combine(_state, $"delta-{revision}.zip"), "delta.sql", Encoding.UTF8.GetBytes(string.Join("\n", lines)));
                    }
                    db.Commit();
                    _scanned = scan;
                }
                var level = db.Query<Row>("SELECT Level AS Number, Created AS Text FROM Revision").Single();
                db.Close();
                var zip = Path.Combine(_state, "catalog.db.zip");
                if (lines.Count > 0 || !File.Exists(zip))
                {
                    // catalog.sig holds only the SHA-256 hex of the zip, not a signature made with
                    // any key.
                    WriteZip(zip, "catalog.db", File.ReadAllBytes(dbPath));
                    File.WriteAllText(Path.Combine(_state, "catalog.sig"), Reply.Sha256(zip));
                }
                return level;
            }
        }

        private void Add(SQLiteConnection db, List<string> lines, string path, string fragment, string signature)
        {
            var package = Jwpub.GetExtractor().CreateExtractionPackageAsync(() => Task.FromResult<Stream>(File.OpenRead(path))).GetAwaiter().GetResult();
            var manifest = package.Manifest;
            var publication = manifest.Publication;
            if (!_holdsLanguage(publication.Language))
            {
                return;
            }
            var keySymbol = manifest.DeriveKeySymbol();
            var rootSymbol = publication.UniqueEnglishSymbol ?? keySymbol;
            var rootId = db.ExecuteScalar<long?>("SELECT Id FROM PublicationRootKey WHERE Symbol = ?", rootSymbol)
                ?? Insert(db, lines, "PublicationRootKey", rootSymbol, publication.Year, 0);
            // Reserved is always 0, and UndatedTitle repeats the publication title.
            var id = Insert(db, lines, "Publication", rootId, publication.Language, publication.PublicationType, publication.IssueId, publication.Title,
                publication.IssueProperties?.Title, publication.ShortTitle, publication.IssueProperties?.CoverTitle, publication.Title,
                publication.UndatedReferenceTitle, publication.Year, publication.Symbol, keySymbol, 0);
            var timestamp = manifest.Timestamp.ToString("o");
            using var zip = ZipFile.OpenRead(path);
            // CatalogedOn is the time the file was first added here. GenerallyAvailableDate and
            // ConventionReleaseDayNumber are always NULL.
            var assetId = Insert(db, lines, "PublicationAsset", id, publication.Language, signature, new FileInfo(path).Length, zip.Entries.Sum(entry => entry.Length),
                ContentServer.MimeType(path), publication.SchemaVersion, publication.MinPlatformVersion, DateTimeOffset.UtcNow.ToString("o"), timestamp, timestamp, null, null, fragment);
            foreach (var name in publication.Attributes)
            {
                var attributeId = db.ExecuteScalar<long?>("SELECT Id FROM PublicationAttribute WHERE Name = ?", name) ?? Insert(db, lines, "PublicationAttribute", name);
                Run(db, lines, $"INSERT INTO PublicationAttributeMap VALUES ({id}, {attributeId})");
            }
            foreach (var image in publication.Images.Where(image => zip.GetEntry(image.FileName) != null))
            {
                var imageId = Insert(db, lines, "ImageAsset", image.Width, image.Height, $"{fragment}/{image.FileName}", zip.GetEntry(image.FileName).Length, ContentServer.MimeType(image.FileName));
                Run(db, lines, $"INSERT INTO PublicationAssetImageMap VALUES ({assetId}, {imageId})");
            }

            // The documents, dated texts and Bible books come from the publication's own database.
            var extracted = Directory.CreateTempSubdirectory();
            try
            {
                var publicationFolder = package.ExtractToAsync(extracted).GetAwaiter().GetResult();
                using var source = new SQLiteConnection(Path.Combine(publicationFolder.FullName, publication.Filename), SQLiteOpenFlags.ReadOnly);
                foreach (var document in source.Query<Row>("SELECT MepsDocumentId AS Number FROM Document"))
                {
                    Run(db, lines, $"INSERT INTO PublicationDocument VALUES ({document.Number}, {id})");
                }
                foreach (var dated in source.Query<Row>("SELECT d.Class AS Number, t.FirstDate AS Text, t.LastDate AS Other FROM DatedText t JOIN Document d ON d.DocumentId = t.DocumentId"))
                {
                    Run(db, lines, $"INSERT INTO DatedText VALUES ({id}, {dated.Number}, {Literal(Date(dated.Text))}, {Literal(Date(dated.Other))})");
                }
                foreach (var book in source.Query<Row>("SELECT BookNumber AS Number FROM BibleBook"))
                {
                    Run(db, lines, $"INSERT INTO AvailableBibleBook VALUES ({id}, {book.Number})");
                }
            }
            finally
            {
                extracted.Delete(true);
            }
        }

        private static void Remove(SQLiteConnection db, List<string> lines, long id)
        {
            var assets = $"SELECT Id FROM PublicationAsset WHERE PublicationId = {id}";
            Run(db, lines, $"DELETE FROM ImageAsset WHERE Id IN (SELECT ImageAssetId FROM PublicationAssetImageMap WHERE PublicationAssetId IN ({assets}))");
            Run(db, lines, $"DELETE FROM PublicationAssetImageMap WHERE PublicationAssetId IN ({assets})");
            foreach (var table in new[] { "PublicationAsset", "PublicationDocument", "DatedText", "AvailableBibleBook", "PublicationAttributeMap" })
            {
                Run(db, lines, $"DELETE FROM {table} WHERE PublicationId = {id}");
            }
            Run(db, lines, $"DELETE FROM Publication WHERE Id = {id}");
        }

        /// <summary>
        /// Inserts a row with the next free Id and returns the Id.
        /// </summary>
        private static long Insert(SQLiteConnection db, List<string> lines, string table, params object[] values)
        {
            var id = db.ExecuteScalar<long>($"SELECT IFNULL(MAX(Id), 0) + 1 FROM {table}");
            Run(db, lines, $"INSERT INTO {table} VALUES ({string.Join(", ", values.Prepend(id).Select(Literal))})");
            return id;
        }

        /// <summary>
        /// Runs a statement and keeps it for the delta, which holds one statement a line.
        /// </summary>
        private static void Run(SQLiteConnection db, List<string> lines, string statement)
        {
            db.Execute(statement);
            lines.Add(statement);
        }

        private static string Literal(object value) => value switch
        {
            null => "NULL",
            string text => "'" + text.Replace("'", "''").Replace("\r", "' || char(13) || '").Replace("\n", "' || char(10) || '") + "'",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        // A publication's dates are numbers written yyyymmdd; the catalog's are yyyy-MM-dd.
        private static string Date(string yyyymmdd) => $"{yyyymmdd.Substring(0, 4)}-{yyyymmdd.Substring(4, 2)}-{yyyymmdd.Substring(6, 2)}";

        private static void WriteZip(string path, string entryName, byte[] content)
        {
            using (var zip = ZipFile.Open(path + ".new", ZipArchiveMode.Create))
            using (var entry = zip.CreateEntry(entryName).Open())
            {
                entry.Write(content);
            }
            File.Move(path + ".new", path, overwrite: true);
        }
    }
}
