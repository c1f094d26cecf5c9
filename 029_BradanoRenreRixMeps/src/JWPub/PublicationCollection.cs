/*
 * Keeps an SQLite catalog of installed publications and answers card queries, opening, and
 * install/uninstall against it. Registering reads a publication folder's manifest.json and its own
 * database, then stores one Publication row plus index rows for its documents, Bible books and
 * dated-text ranges, all keyed by PublicationId. Every lookup goes through SelectCardsAsync, which
 * turns Publication rows into PublicationCard objects. Opening a card resolves its stored relative
 * path against _root and builds a Bible or Publication over the read-only database. Registering
 * first unregisters any row with the same key, and both operations raise their observable only
 * after their transaction has committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using Bradano.Meps.Jwpub.Database;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.XPlat.Sqlite;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Meps.JWPub
{
    /// <summary>
    /// The installed publications, kept in pub_collections.db in the data folder. Database paths
    /// are kept relative to the folder above the data folder.
    /// </summary>
    public sealed class PublicationCollection : IPublicationCollection
    {
        /// <summary>
        /// The trailing space lets callers append a WHERE clause directly; used bare, it selects
        /// every card.
        /// </summary>
        private const string CardsSql = "SELECT * FROM Publication ";

        private readonly string _collectionPath;
        /// <summary>
        /// The folder above the data folder, against which DatabasePath is made relative and
        /// resolved. For "/a/b/data/", trimming gives "/a/b/data" and GetDirectoryName gives
        /// "/a/b"; without the trim, GetDirectoryName would return "/a/b/data".
        /// </summary>
        private readonly string _root;
        private readonly IMepsUnit _mepsUnit;
        private readonly ISqliteDbManager _dbManager;
        /// <summary>
        /// Subjects push the register and unregister events; they are exposed through AsObservable
        /// so subscribers cannot call OnNext on them.
        /// </summary>
        private readonly Subject<IPublicationCard> _registered = new Subject<IPublicationCard>();
        private readonly Subject<IPublicationKey> _unregistered = new Subject<IPublicationKey>();

        public PublicationCollection(string dataFolderPath, IMepsUnit mepsUnit, ISqliteDbManager dbManager = null)
        {
            _collectionPath = Path.Combine(dataFolderPath, "pub_collections.db");
            _root = Path.GetDirectoryName(Path.GetFullPath(dataFolderPath).TrimEnd(Path.DirectorySeparatorChar));
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _dbManager = dbManager ?? SqliteDbManager.Current;
        }

        public IObservable<IPublicationCard> PublicationRegistered => _registered.AsObservable();
        public IObservable<IPublicationKey> PublicationUnregistered => _unregistered.AsObservable();

        /// <summary>
        /// The UNIQUE constraint on (KeySymbol, LanguageIndex, IssueTagNumber) lets at most one row
        /// match, so FirstOrDefault yields that card or null. MepsLanguage is bound to the
        /// LanguageIndex column.
        /// </summary>
        public async Task<IPublicationCard> GetPublicationCardAsync(IPublicationKey publicationKey) =>
            (await SelectCardsAsync(CardsSql + "WHERE KeySymbol = ? AND LanguageIndex = ? AND IssueTagNumber = ?",
                publicationKey.KeySymbol, publicationKey.MepsLanguage, publicationKey.IssueTagNumber).ConfigureAwait(false)).FirstOrDefault();

        public async Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync() =>
            await SelectCardsAsync(CardsSql).ConfigureAwait(false);

        public async Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync(PublicationType publicationType) =>
            await SelectCardsAsync(CardsSql + "WHERE PublicationType = ?", publicationType.Value).ConfigureAwait(false);

        /// <summary>
        /// The year is bound twice. A null year makes "? IS NULL" true, so every year matches; a
        /// year of 2020 keeps only rows with Year = 2020.
        /// </summary>
        public async Task<IEnumerable<IPublicationCard>> GetPublicationCardsAsync(int mepsLanguage, PublicationType publicationType, int? year) =>
            await SelectCardsAsync(CardsSql + "WHERE LanguageIndex = ? AND PublicationType = ? AND (? IS NULL OR Year = ?)",
                mepsLanguage, publicationType.Value, year, year).ConfigureAwait(false);

        /// <summary>
        /// PublicationBibleBook is filled only by RegisterPublicationAsync, so only registered
        /// publications are found here.
        /// </summary>
        public async Task<IEnumerable<IPublicationCard>> GetPublicationCardsContainingBibleBookAsync(int bookNumber) =>
            await SelectCardsAsync(CardsSql + "WHERE PublicationId IN (SELECT PublicationId FROM PublicationBibleBook WHERE BookNumber = ?)", bookNumber).ConfigureAwait(false);

        public async Task<IEnumerable<IPublicationCard>> GetPublicationCardsContainingDocumentAsync(int mepsDocumentId) =>
            await SelectCardsAsync(CardsSql + "WHERE PublicationId IN (SELECT PublicationId FROM PublicationDocument WHERE MepsDocumentId = ?)", mepsDocumentId).ConfigureAwait(false);

        /// <summary>
        /// Distinct compares PublicationType by Value, so each type appears once however many cards
        /// share it.
        /// </summary>
        public async Task<IEnumerable<PublicationType>> GetPublicationTypesAsync(int mepsLanguage) =>
            (await SelectCardsAsync(CardsSql + "WHERE LanguageIndex = ?", mepsLanguage).ConfigureAwait(false))
                .Select(card => card.PublicationType)
                .Distinct()
                .ToList();

        public async Task<IEnumerable<ImageInfo>> GetImageInfosAsync(IPublicationKey publicationKey, ImageType imageType)
        {
            // An unknown key gives an empty list rather than an exception.
            if (!(await GetPublicationCardAsync(publicationKey).ConfigureAwait(false) is PublicationCard card))
            {
                return Enumerable.Empty<ImageInfo>();
            }
            // The publication's folder is the one holding its database; it also holds
            // manifest.json and the image files, whose URIs are built as absolute paths under it.
            var folder = Path.GetDirectoryName(Path.Combine(_root, card.DatabasePath));
            return ReadManifest(folder).Publication.Images
                .Where(image => image.Type == imageType)
                .Select(image => new ImageInfo(image.Width, image.Height, new Uri(Path.Combine(folder, image.FileName))))
                .ToList();
        }

        public async Task<DateTimeOffset?> GetLastAvailableDateForDatedText(int mepsLanguage, IEnumerable<DocumentClassification> classifications)
        {
            // Classifications are turned into ints so they can be compared with the integer Class
            // column.
            var classes = classifications.Select(classification => (int)classification).ToList();
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using var connection = db.OpenRead();
            // All dated-text rows for the language are read, and the class filter is applied in
            // memory. Max over int? gives null when no row is left.
            var lastDate = Row.Select(connection, row => (cls: row.Int("Class"), last: row.Int("LastDate")),
                    "SELECT t.Class, t.LastDate FROM DatedText t JOIN Publication p ON p.PublicationId = t.PublicationId WHERE p.LanguageIndex = ?", mepsLanguage)
                .Where(entry => classes.Contains(entry.cls))
                .Select(entry => (int?)entry.last)
                .Max();
            // The integer is read as year * 10000 + month * 100 + day, at midnight UTC. A month or
            // day outside the valid range makes the DateTimeOffset constructor throw
            // ArgumentOutOfRangeException.
            return lastDate is int date ? new DateTimeOffset(date / 10000, date / 100 % 100, date % 100, 0, 0, 0, TimeSpan.Zero) : (DateTimeOffset?)null;
        }

        public async Task<IPublication> OpenPublicationAsync(IPublicationKey publicationKey)
        {
            // An unknown key gives null, not an exception.
            if (!(await GetPublicationCardAsync(publicationKey).ConfigureAwait(false) is PublicationCard card))
            {
                return null;
            }
            var databasePath = Path.Combine(_root, card.DatabasePath);
            var folder = Path.GetDirectoryName(databasePath);
            var manifest = ReadManifest(folder);
            var db = await _dbManager.GetReadonlyAsync(databasePath).ConfigureAwait(false);
            // The Bible version is matched by name against the manifest's
            // BibleVersionForCitations; otherwise the unit's first Bible info is used. First
            // throws InvalidOperationException when the unit has none.
            var bibleInfo = _mepsUnit.GetBibleInfos().FirstOrDefault(info => info.Name == manifest.Publication.BibleVersionForCitations)
                ?? _mepsUnit.GetBibleInfos().First();
            // Only cards whose PrimaryCategory is Bible get a Bible object; every other category
            // gets a Publication.
            return card.PrimaryCategory == PublicationCategory.Bible
                ? new Bible(card, manifest, folder, db, bibleInfo)
                : new Publication(card, manifest, folder, db, bibleInfo);
        }

        /// <summary>
        /// The as cast gives null both for an unknown key and when the opened object is not an
        /// IBible.
        /// </summary>
        public async Task<IBible> OpenBibleAsync(IPublicationKey publicationKey) =>
            await OpenPublicationAsync(publicationKey).ConfigureAwait(false) as IBible;

        public async Task<JwpubInstallationStatus> CheckJwpubInstallationStatusAsync(JwpubManifest manifest)
        {
            // The key is built exactly as in RegisterPublicationAsync, so the lookup finds the row
            // that registration would replace.
            var key = new PublicationKey(manifest.Publication.Language, manifest.DeriveKeySymbol(), manifest.Publication.IssueId);
            var card = await GetPublicationCardAsync(key).ConfigureAwait(false);
            // No card gives Install. A stored LastModified older than the manifest timestamp gives
            // PreviousVersionRegistered. An equal value gives AlreadyInstalled. A newer stored
            // value gives NotNewerThanPreviouslyInstalled.
            return card is null ? JwpubInstallationStatus.Install
                : card.LastModified < manifest.Timestamp ? JwpubInstallationStatus.PreviousVersionRegistered
                : card.LastModified == manifest.Timestamp ? JwpubInstallationStatus.AlreadyInstalled
                : JwpubInstallationStatus.NotNewerThanPreviouslyInstalled;
        }

        public async Task<IPublicationCard> RegisterPublicationAsync(DirectoryInfo publicationFolder)
        {
            // File.ReadAllText throws when the folder has no manifest.json, and then nothing is
            // registered or unregistered.
            var manifest = ReadManifest(publicationFolder.FullName);
            var publication = manifest.Publication;
            var key = new PublicationKey(publication.Language, manifest.DeriveKeySymbol(), publication.IssueId);
            var databasePath = Path.Combine(publicationFolder.FullName, publication.Filename);
            var pubDb = await _dbManager.GetReadonlyAsync(databasePath).ConfigureAwait(false);
            List<int> documentIds, bookNumbers;
            List<(int cls, int first, int last)> datedTexts;
            // Everything needed from the publication database is read and its connection closed
            // before the collection is changed.
            using (var pubConnection = pubDb.OpenRead())
            {
                documentIds = Row.Select(pubConnection, row => row.Int("MepsDocumentId"), "SELECT MepsDocumentId FROM Document");
                bookNumbers = Row.Select(pubConnection, row => row.Int("BookNumber"), "SELECT BookNumber FROM BibleBook");
                // Each dated-text range takes its Class from its Document through the join.
                datedTexts = Row.Select(pubConnection, row => (row.Int("Class"), row.Int("FirstDate"), row.Int("LastDate")),
                    "SELECT d.Class, t.FirstDate, t.LastDate FROM DatedText t JOIN Document d ON d.DocumentId = t.DocumentId");
            }

            // Any existing registration for the same key is removed first, so the insert does not
            // break the UNIQUE key constraint. On reinstall, subscribers therefore see an
            // unregister event before the register event.
            await TryUnregisterPublicationAsync(key).ConfigureAwait(false);
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using (var connection = await db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                // The Publication row and its index rows are written in one transaction, so either
                // all of them are stored or none are.
                connection.RunInTransaction(() =>
                {
                    // The category comes from the first entry of Categories, parsed ignoring case;
                    // an empty list or an unknown name stores Other. Attributes are stored as JSON
                    // text and DatabasePath relative to _root. ExpandedSize is the byte total of
                    // every file under the folder, including subfolders. LastModified uses the
                    // round-trip "o" format so DateTimeOffset.Parse can read it back.
                    connection.Execute(
                        "INSERT INTO Publication (KeySymbol, LanguageIndex, IssueTagNumber, PublicationType, PrimaryCategory, Year, Title, ShortTitle, DisplayTitle, UndatedReferenceTitle, " +
                        "UniqueEnglishSymbol, IssueTitle, CoverTitle, Attributes, JwpubName, DatabasePath, ExpandedSize, LastModified, MepsBuildNumber) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        key.KeySymbol, key.MepsLanguage, key.IssueTagNumber, publication.PublicationType,
                        Enum.TryParse<PublicationCategory>(publication.Categories.FirstOrDefault(), true, out var category) ? (int)category : (int)PublicationCategory.Other,
                        publication.Year, publication.Title, publication.ShortTitle, publication.DisplayTitle, publication.UndatedReferenceTitle,
                        publication.UniqueEnglishSymbol, publication.IssueProperties?.Title, publication.IssueProperties?.CoverTitle, JsonConvert.SerializeObject(publication.Attributes),
                        manifest.Name, Path.GetRelativePath(_root, databasePath),
                        publicationFolder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length),
                        manifest.Timestamp.ToString("o"), manifest.MepsBuildNumber);
                    // PublicationId is an INTEGER PRIMARY KEY, so last_insert_rowid on this
                    // connection is the id just given to the new row. It links the index rows
                    // below to that row.
                    var id = connection.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    // The index tables have no unique constraint, so duplicate ids from the
                    // publication database are stored as they are.
                    foreach (var documentId in documentIds)
                    {
                        connection.Execute("INSERT INTO PublicationDocument (PublicationId, MepsDocumentId) VALUES (?, ?)", id, documentId);
                    }
                    foreach (var bookNumber in bookNumbers)
                    {
                        connection.Execute("INSERT INTO PublicationBibleBook (PublicationId, BookNumber) VALUES (?, ?)", id, bookNumber);
                    }
                    foreach (var (cls, first, last) in datedTexts)
                    {
                        connection.Execute("INSERT INTO DatedText (PublicationId, Class, FirstDate, LastDate) VALUES (?, ?, ?, ?)", id, cls, first, last);
                    }
                });
            }

            // The card is read back so the caller and subscribers get the stored Id and values.
            var card = await GetPublicationCardAsync(key).ConfigureAwait(false);
            _registered.OnNext(card);
            return card;
        }

        public async Task<IPublicationCard> TryUnregisterPublicationAsync(IPublicationKey publicationKey)
        {
            // An unknown key returns null and raises no event.
            if (!(await GetPublicationCardAsync(publicationKey).ConfigureAwait(false) is PublicationCard card))
            {
                return null;
            }
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using (var connection = await db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                connection.RunInTransaction(() =>
                {
                    // The index tables and Publication are cleared for this id inside one
                    // transaction.
                    foreach (var table in new[] { "PublicationDocument", "PublicationBibleBook", "DatedText", "Publication" })
                    {
                        connection.Execute($"DELETE FROM {table} WHERE PublicationId = ?", card.Id);
                    }
                });
            }
            _unregistered.OnNext(card.PublicationKey);
            return card;
        }

        /// <summary>
        /// Every query and write obtains the collection database from the manager, passing the path
        /// and a new Schema that describes its tables.
        /// </summary>
        private Task<IWritableSqliteDb> OpenCollectionAsync() => _dbManager.GetReadWriteAsync(_collectionPath, new Schema());

        /// <summary>
        /// The SQL must select Publication's columns, since the mapper reads them by name. The args
        /// bind to the ? placeholders in order.
        /// </summary>
        private async Task<List<PublicationCard>> SelectCardsAsync(string sql, params object[] args)
        {
            var db = await OpenCollectionAsync().ConfigureAwait(false);
            using var connection = db.OpenRead();
            // IssueProperties is left null only when both titles are null, matching the insert,
            // which stores IssueProperties?.Title and ?.CoverTitle.
            return Row.Select(connection, row => new PublicationCard
            {
                Id = row.Int("PublicationId"),
                PublicationKey = new PublicationKey(row.Int("LanguageIndex"), row.Text("KeySymbol"), row.Int("IssueTagNumber")),
                Title = row.Text("Title"),
                ShortTitle = row.Text("ShortTitle"),
                DisplayTitle = row.Text("DisplayTitle"),
                UndatedReferenceTitle = row.Text("UndatedReferenceTitle"),
                UniqueEnglishSymbol = row.Text("UniqueEnglishSymbol"),
                Year = row.Int("Year"),
                PublicationType = PublicationType.FromValue(row.Int("PublicationType")),
                PrimaryCategory = (PublicationCategory)row.Int("PrimaryCategory"),
                Attributes = JsonConvert.DeserializeObject<List<string>>(row.Text("Attributes")),
                IssueProperties = row.Text("IssueTitle") is null && row.Text("CoverTitle") is null
                    ? null
                    : new IssueProperties { Title = row.Text("IssueTitle"), CoverTitle = row.Text("CoverTitle") },
                JwpubName = row.Text("JwpubName"),
                ExpandedSize = row.Long("ExpandedSize"),
                LastModified = DateTimeOffset.Parse(row.Text("LastModified")),
                DatabasePath = row.Text("DatabasePath"),
            }, sql, args);
        }

        /// <summary>
        /// Reads the manifest.json inside the given folder.
        /// </summary>
        private static JwpubManifest ReadManifest(string folder) =>
            JsonConvert.DeserializeObject<JwpubManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));

        /// <summary>
        /// The schema is at version 1 and UpgradeAsync does nothing. The three index tables have no
        /// keys of their own and link to Publication only through PublicationId.
        /// </summary>
        private sealed class Schema : ISqliteSchemaManagement
        {
            public int LatestVersion => 1;

            public Task CreateAsync(SQLiteConnection connection)
            {
                // The UNIQUE clause guarantees at most one card per key, which
                // GetPublicationCardAsync and the unregister-before-register order depend on.
                connection.Execute(
                    "CREATE TABLE Publication (PublicationId INTEGER PRIMARY KEY, KeySymbol TEXT NOT NULL, LanguageIndex INTEGER NOT NULL, IssueTagNumber INTEGER NOT NULL, " +
                    "PublicationType INTEGER NOT NULL, PrimaryCategory INTEGER NOT NULL, Year INTEGER NOT NULL, Title TEXT, ShortTitle TEXT, DisplayTitle TEXT, " +
                    "UndatedReferenceTitle TEXT, UniqueEnglishSymbol TEXT, IssueTitle TEXT, CoverTitle TEXT, Attributes TEXT NOT NULL, JwpubName TEXT NOT NULL, DatabasePath TEXT NOT NULL, ExpandedSize INTEGER NOT NULL, " +
                    "LastModified TEXT NOT NULL, MepsBuildNumber INTEGER NOT NULL, UNIQUE (KeySymbol, LanguageIndex, IssueTagNumber))");
                connection.Execute("CREATE TABLE PublicationDocument (PublicationId INTEGER NOT NULL, MepsDocumentId INTEGER NOT NULL)");
                connection.Execute("CREATE TABLE PublicationBibleBook (PublicationId INTEGER NOT NULL, BookNumber INTEGER NOT NULL)");
                connection.Execute("CREATE TABLE DatedText (PublicationId INTEGER NOT NULL, Class INTEGER NOT NULL, FirstDate INTEGER NOT NULL, LastDate INTEGER NOT NULL)");
                return Task.CompletedTask;
            }

            public Task UpgradeAsync(SQLiteConnection connection, int fromVersion) => Task.CompletedTask;
        }
    }
}
