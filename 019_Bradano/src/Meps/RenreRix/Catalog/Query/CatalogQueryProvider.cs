using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Catalog.Lifecycle;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    internal sealed class CatalogQueryProvider : ICatalogQueryProvider
    {
        /// <summary>
        /// Each command deletes a publication's rows from one table. The "?" in each is not a bound
        /// parameter: ApplyAddenda replaces it as text with a comma-joined id list such as
        /// "4,9,12". The image-map and curated-asset deletes find their rows through
        /// PublicationAsset, so they must run before the PublicationAsset delete. Publication
        /// itself is deleted last.
        /// </summary>
        private static readonly string[] FilterPublicationCommands = new string[] {
            "DELETE FROM DatedText WHERE DatedText.PublicationId IN (?) ",
            "DELETE FROM PublicationAssetImageMap WHERE PublicationAssetId in\r\n                (\r\n                    SELECT pa.Id FROM PublicationAsset pa\r\n                    INNER JOIN PublicationAssetImageMap paim ON paim.PublicationAssetId = pa.Id\r\n                    WHERE pa.PublicationId IN (?)\r\n                ) ",
            "DELETE FROM CuratedAsset WHERE PublicationAssetId in\r\n                (\r\n                    SElECT pa.Id FROM PublicationAsset pa\r\n                    INNER JOIN CuratedAsset ca ON ca.PublicationAssetId = pa.Id\r\n                    WHERE pa.PublicationId IN (?)\r\n                ) ",
            "DELETE FROM PublicationAsset as pa\r\n                WHERE pa.PublicationId IN (?) ",
            "DELETE FROM PublicationAttributeMap as pam\r\n                WHERE pam.PublicationId IN (?) ",
            "DELETE FROM PublicationDocument as pd\r\n                WHERE pd.PublicationId IN (?) ",
            "DELETE FROM AvailableBibleBook as abb\r\n                WHERE abb.PublicationId IN (?) ",
            "DELETE FROM Publication WHERE Id IN (?) "
        };

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so ApplyIndexes can run again without error. The
        /// indexed columns are the ones the queries below filter on: DatedText class and dates,
        /// Publication language, type and Reserved, and asset availability dates.
        /// </summary>
        private static readonly string[] CatalogIndexes = new string[] {
            "CREATE INDEX IF NOT EXISTS IX_DatedText_Class_End_PublicationId ON DatedText(Class, End, PublicationId);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_PublicationTypeId_MepsLanguageId_Reserved ON Publication(PublicationTypeId, MepsLanguageId, Reserved);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_Reserved_MepsLanguageId ON Publication(Reserved, MepsLanguageId);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_MepsLanguageId_Reserved ON Publication(MepsLanguageId, Reserved);",
            "CREATE INDEX IF NOT EXISTS IX_Publication_PublicationRootKeyId_IssueTagNumber_MepsLanguageId_Reserved ON Publication(PublicationRootKeyId, IssueTagNumber, MepsLanguageId, Reserved);",
            "CREATE INDEX IF NOT EXISTS IX_PublicationAsset_GenerallyAvailableDate_CatalogedOn_MepsLanguageId ON PublicationAsset(GenerallyAvailableDate, CatalogedOn, MepsLanguageId);",
        };

        /// <summary>
        /// The private builder binds this value as the first parameter of every query, so assets
        /// with a SchemaVersion above 9 are never returned.
        /// </summary>
        public int MaxPublicationSchema { get; } = 9;

        [Table("foreign_key_check")]
        internal class ForeignKeyCheck
        {
            [Column("table")]
            public string Table { get; set; }

            [Column("rowid")]
            public int RowId { get; set; }

            [Column("parent")]
            public string Parent { get; set; }

            [Column("fkid")]
            public int ForeignKeyId { get; set; }
        }

        /// <summary>
        /// Supplies a fresh connection to each method, so the provider keeps no connection open
        /// between calls.
        /// </summary>
        private readonly IWritableSqliteDb _db;

        internal CatalogQueryProvider(IWritableSqliteDb db)
        {
            _db = db;
        }

        /// <summary>
        /// Takes the Revision row with the lowest Level; ApplyDeltas rejects a catalog that holds
        /// more than one such row. Created is stored as text and parsed here with
        /// DateTimeOffset.Parse.
        /// </summary>
        public Revision GetCurrentRevision()
        {
            using (var connection = _db.OpenRead())
            {
                var dto = connection.FindWithQuery<RevisionDto>("SELECT Level, Created FROM Revision ORDER BY Level LIMIT 1;");

                return new Revision
                {
                    Level = dto.Level,
                    Created = DateTimeOffset.Parse(dto.Created)
                };
            }
        }

        /// <summary>
        /// The filter Reserved &lt;= 1 appears in most queries here and hides publications with a
        /// higher Reserved value. DISTINCT removes repeats, but the result has no set order.
        /// </summary>
        public IReadOnlyList<uint> GetAvailableLanguages()
        {
            using (var connection = _db.OpenRead())
            {
                var response = connection.QueryScalars<uint>("SELECT DISTINCT MepsLanguageId FROM Publication WHERE Reserved <= 1;");

                return response;
            }
        }

        /// <summary>
        /// Returns the publication types that have a visible publication in the given language,
        /// sorted ascending.
        /// </summary>
        public IReadOnlyList<uint> GetPublicationTypes(uint galrinixLanguageId)
        {
            using (var connection = _db.OpenRead())
            {
                var response = connection.QueryScalars<uint>("SELECT DISTINCT PublicationTypeId FROM Publication WHERE MepsLanguageId=? AND Reserved <= 1 ORDER BY PublicationTypeId;", (int)galrinixLanguageId);
                return response;
            }
        }

        /// <summary>
        /// The bound arguments end up as [schema cap, type, language], in the same order as the
        /// placeholders.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(uint publicationTypeId, uint galrinixLanguageId)
        {

            return this.GetPublications(null,null, "AND pub.Reserved <= 1 AND pub.PublicationTypeId = ? AND pub.MepsLanguageId = ?", null, publicationTypeId, galrinixLanguageId);
        }

        /// <summary>
        /// Both sides are uppercased, so the key match ignores case; a null issue tag is matched as
        /// 0. keySymbol must not be null, because ToUpper is called on it.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(string keySymbol, uint? issueTagNumber)
        {
            return this.GetPublications(null, null, "AND pub.Reserved <= 1 AND upper(pub.KeySymbol) = ? AND pub.IssueTagNumber = ?", null, keySymbol.ToUpper(), issueTagNumber ?? 0);
        }

        /// <summary>
        /// Each key is matched on language, issue tag (null becomes 0) and KeySymbol LIKE, so % and
        /// _ in a symbol act as wildcards. An empty array yields no groups and runs no query.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(params PublicationKey[] publicationKeys)
        {
            var values = new List<Publication_PublicationAssetDto>();

            // The lambda captures counter and increments it once per element as GroupBy computes
            // keys. Elements 0–99 land in group 0 and 100–199 in group 1, so 250 keys make three
            // queries of 100, 100 and 50 keys.
            int counter = 0;

            // Select in groups of 100 to avoid sqlite blowing the stack
            var groupedKeys = publicationKeys.GroupBy(x => counter++ / 100);
            foreach (var groupedKey in groupedKeys)
            {
                var args = new List<object>();

                var keyFilters = new List<string>();

                foreach (var key in groupedKey)
                {
                    // Each key adds one parenthesised clause and three arguments, in the order of
                    // that clause's placeholders.
                    keyFilters.Add("(pub.MepsLanguageId=? AND pub.KeySymbol LIKE ? AND pub.IssueTagNumber=?)");
                    args.Add(key.MepsLanguageId);
                    args.Add(key.KeySymbol);
                    args.Add(key.IssueTagNumber ?? 0);
                }

                // The clauses are OR-joined inside one parenthesis so that the Reserved filter
                // applies to every key. Results are appended group by group.
                values.AddRange(
                    this.GetPublications(null, null, "AND pub.Reserved <= 1 AND (" + String.Join(" OR ", keyFilters.ToArray()) + ")", null, args.ToArray())
                );
            }

            return values;
        }

        /// <summary>
        /// Tries three lookups in turn and returns the first that finds anything; if none do, it
        /// returns an empty list.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsWithEnglishSymbol(uint language, string englishSymbol, uint? issueTagNumber)
        {
            // Matches pub.Symbol, not KeySymbol, with LIKE; a null issue tag becomes 0.
            IReadOnlyList<Publication_PublicationAssetDto> FindBySymbol(uint db, string symbol) =>
                this.GetPublications(null, null, "AND pub.Reserved <= 1 AND pub.MepsLanguageId=? AND pub.Symbol LIKE ? AND pub.IssueTagNumber=?", null, db, symbol, issueTagNumber ?? 0);

            // 1st: Check if we can find the publication by symbol in the target language
            var publications = FindBySymbol(language, englishSymbol);

            if (publications.Any())
            {
                return publications;
            }

            // 2nd: Check English version to resolve the key symbol
            var keySymbol = FindBySymbol(0, englishSymbol).FirstOrDefault()?.KeySymbol;

            // Steps 1 and 2 return only when they find rows. An empty result falls through to the
            // next step.
            if (keySymbol != null)
            {
                var keyMatches = this.GetPublications(new PublicationKey(language, keySymbol, issueTagNumber));

                if (keyMatches.Any())
                {
                    return keyMatches;
                }
            }

            // 3rd: Search for the symbol without the last two characters if issue tag number is provided
            if (issueTagNumber.HasValue)
            {
                // Example: "abc23" with an issue tag ends in "23", which parses as an integer, so
                // the key "abc" is searched in the target language. The symbol must be longer than
                // two characters. This step returns its result even when it is empty.
                if (
                    englishSymbol.Length > 2 && 
                    Int32.TryParse(englishSymbol.Substring(englishSymbol.Length - 2), out var _)
                )
                {
                    return this.GetPublications(new PublicationKey(language, englishSymbol.Substring(0, englishSymbol.Length - 2), issueTagNumber));
                }
            }

            return new List<Publication_PublicationAssetDto>();
        }

        /// <summary>
        /// Matches publication type 1 in every language.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetBibles()
        {
            return this.GetPublications(null, null, "AND pub.Reserved <= 1 AND pub.PublicationTypeId = ? ", null, 1);
        }

        /// <summary>
        /// Selects by AvailableBibleBook rows alone; there is no type filter, so any publication
        /// listed there for the book qualifies.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetBiblesContainingBook(uint bookNumber)
        {
            return this.GetPublications(null, null, "AND pub.Reserved <= 1 AND pub.Id IN (SELECT DISTINCT PublicationId FROM AvailableBibleBook WHERE Book = ?) ", null, bookNumber);
        }

        /// <summary>
        /// The literal 1 is a uint type id, so this call resolves to GetPublications(uint, uint).
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetBibles(uint galrinixLanguageId)
        {
            return this.GetPublications(1, galrinixLanguageId);
        }

        /// <summary>
        /// Returns the distinct book numbers recorded for the given publication. An empty set means
        /// no AvailableBibleBook rows exist for it.
        /// </summary>
        public ISet<uint> GetAvailableBibleBooks(Publication_PublicationAssetDto biblePub)
        {
            using (var connection = _db.OpenRead())
            {
                var response = new HashSet<uint>(connection.QueryScalars<uint>("SELECT DISTINCT Book FROM AvailableBibleBook WHERE PublicationId=? ORDER BY Book;", (int)biblePub.PublicationId));
                return response;
            }
        }

        /// <summary>
        /// Finds editions with the same KeySymbol and IssueTagNumber in any other language. There
        /// is no Reserved filter here, so reserved rows are included.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetAlternateLanguages(Publication_PublicationAssetDto dto)
        {
            var whereStatement = new StringBuilder("AND pub.KeySymbol = ? AND pub.MepsLanguageId <> ?");
            var args = new List<object>() { dto.KeySymbol, dto.MepsLanguageId };

            whereStatement.Append(" AND pub.IssueTagNumber = ?");
            args.Add(dto.IssueTagNumber);

            return this.GetPublications(null, null, whereStatement.ToString(), null, args.ToArray());
        }

        /// <summary>
        /// prk is the PublicationRootKey alias from the builder's join; the symbol must match
        /// exactly, and a null issue tag is matched as 0.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetWithMatchingRootSymbol(string rootKeySymbol, uint? issueTagNumber)
        {
            return this.GetPublications(null, null, "AND prk.Symbol =? AND pub.IssueTagNumber=?", null, rootKeySymbol, issueTagNumber ?? 0);
        }

        /// <summary>
        /// In LIKE, "_" matches any single character. So '%_cvr.%' excludes any name with at least
        /// one character before "cvr.", and '%km_tile%' also matches "km" followed by any character
        /// and then "tile".
        /// </summary>
        public IReadOnlyList<ImageAssetDto> GetImages(Publication_PublicationAssetDto pubAsset)
        {
            using (var connection = _db.OpenRead())
            {
                return connection.Query<ImageAssetDto>(
                @"
                    SELECT 
                        image.Width,
                        image.Height,
                        image.NameFragment,
                        image.Size,
                        image.MimeType,
                        image.Id
                    FROM ImageAsset image 
                    JOIN PublicationAssetImageMap map ON map.ImageAssetId = image.Id 
                    WHERE map.PublicationAssetId = ? 
                    AND image.NameFragment NOT LIKE '%generic_tile%' AND image.NameFragment NOT LIKE '%km_tile%' AND image.NameFragment NOT LIKE '%_cvr.%';",
                    pubAsset.PublicationAssetId);
            }
        }

        /// <summary>
        /// Follows PublicationAttributeMap by PublicationId, not by the asset id.
        /// </summary>
        public IReadOnlyList<PublicationAttributeDto> GetAttributes(Publication_PublicationAssetDto pubAsset)
        {
            using (var connection = _db.OpenRead())
            {
                return connection.Query<PublicationAttributeDto>(
                @"
                    SELECT pa.Id, pa.Name FROM PublicationAttribute pa 
                    JOIN PublicationAttributeMap map ON map.PublicationAttributeId = pa.Id 
                    WHERE map.PublicationId = ?;", 
                    pubAsset.PublicationId);
            }
        }

        /// <summary>
        /// If opening the connection fails, the exception propagates before the try block, so no
        /// rollback is attempted.
        /// </summary>
        public async Task ApplyDeltas(IEnumerable<DeltaPackage> deltas)
        {
            using (var trx = await _db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                try
                {
                    trx.Execute("PRAGMA foreign_keys=OFF;");
                    trx.BeginTransaction();

                    // Deltas run in ascending Revision order, so each one builds on the earlier
                    // ones. A failing command is wrapped with its delta's revision, and the catch
                    // below rolls everything back.
                    foreach (var delta in deltas.OrderBy(delta => delta.Revision))
                    {
                        try
                        {
                            foreach (var cmd in delta.Commands)
                            {
                                trx.Execute(cmd);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new CatalogUpdateException(CatalogUpdateError.DeltaFailed, $"applying delta Revision: {delta.Revision}", e);
                        }
                    }

                    trx.Execute("PRAGMA foreign_keys=ON;");

                    // foreign_key_check lists every row whose foreign key has no parent. Any row
                    // aborts the whole update.
                    var checkFKConstraints = trx.Query<ForeignKeyCheck>("PRAGMA foreign_key_check;");

                    if (checkFKConstraints.Any())
                    {
                        throw new CatalogUpdateException(CatalogUpdateError.DeltaFailed, "checking deltas after applying foreign key: " + String.Join(", ", checkFKConstraints));
                    }

                    // Count(*) yields one row; a count above 1 means the deltas left several
                    // Revision rows, and the update is aborted.
                    var numOfRevisions = trx.QueryScalars<int>("SELECT Count(*) FROM Revision LIMIT 2;");

                    if (numOfRevisions[0] > 1)
                    {
                        throw new CatalogUpdateException(CatalogUpdateError.DeltaFailed, "checking for only 1 entry in the revision table. Error intended to cause a keyframe update fallback");
                    }
                    // Commit happens only after every delta and both checks have passed.
                    trx.Commit();

                }
                catch
                {
                    // Every failure undoes all deltas. Rethrowing with "throw;" keeps the original
                    // exception and its stack.
                    trx.Rollback();
                    throw;
                }
            }
        }

        public IReadOnlyList<uint> GetLanguages(ISet<uint> documentClassifications)
        {
            using (var connection = _db.OpenRead())
            {
                // The classifications are inlined as text, so {3,7} becomes "IN (3,7)". Rows are
                // read as Publication_PublicationAssetDto only to take MepsLanguageId.
                var resultList = connection.Query<Publication_PublicationAssetDto>(
                    @"
                    SELECT DISTINCT p.MepsLanguageId as MepsLanguageId 
                    FROM Publication as p 
                    INNER JOIN DatedText AS dt ON dt.PublicationId=p.Id 
                    WHERE p.Reserved <= 1 
                    AND Class IN (" + String.Join(",", documentClassifications) + ");"
                ).Select(p => p.MepsLanguageId).ToList();

                return resultList;
            }
        }

        /// <summary>
        /// End is stored as text. MAX picks the latest value as a string comparison, and a null
        /// result (no rows) fails TryParse and becomes null.
        /// </summary>
        public DateTimeOffset? GetLastAvailableDate(uint galrinixLanguageId, ISet<uint> documentClassifications)
        {
            using (var connection = _db.OpenRead())
            {
                var item = connection.ExecuteScalar<string>(
                    @"
                    SELECT MAX(dt.End)
                    FROM DatedText AS dt 
                    WHERE dt.PublicationId IN (SELECT p.Id FROM Publication p WHERE p.Reserved <= 1 AND p.MepsLanguageId = ?)
                    AND dt.Class IN (" + String.Join(",", documentClassifications) + ")"
                    , galrinixLanguageId);

                // A parsed value is converted to UTC before it is returned.
                return DateTimeOffset.TryParse(item, out var value)
                    ? value.ToUniversalTime()
                    : (DateTimeOffset?)null;
            }
        }

        /// <summary>
        /// dt.Start and dt.End are compared as text against the stamp, so a publication counts when
        /// its range covers the target day. Class is also added to the selected columns.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(uint galrinixLanguageId, uint documentClassification, DateTimeOffset targetDate)
        {
            var compacted = this.CreateDateStamp(targetDate);

            return this.GetPublications(
                ", dt.Class as Class",
                "INNER JOIN DatedText AS dt ON dt.PublicationId = pub.Id ",
                "AND pub.MepsLanguageId = ? AND Class = ? AND dt.Start <= ? AND dt.End >= ?",
                null,
                galrinixLanguageId, documentClassification, compacted, compacted
            );
        }

        /// <summary>
        /// Same as the overload above, but across all languages. The stamp is bound twice, once for
        /// each end of the range.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(uint documentClassification, DateTimeOffset targetDate)
        {
            var compactedTargetDate = this.CreateDateStamp(targetDate);

            return this.GetPublications(
                ", dt.Class as Class",
                "INNER JOIN DatedText AS dt ON dt.PublicationId = pub.Id ",
                "AND Class = ? AND dt.Start <= ? AND dt.End >= ?",
                null,
                documentClassification, compactedTargetDate, compactedTargetDate
            );
        }

        /// <summary>
        /// An asset qualifies when its GenerallyAvailableDate falls within [earliest, latest]; if
        /// it has none, it qualifies when CatalogedOn is on or after earliest. The arguments are
        /// bound as latest, earliest, earliest to match the placeholders; the language ids are
        /// inlined.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublications(DateTimeOffset earliestReleaseDate, DateTimeOffset latestReleaseDate, ISet<uint> galrinixLanguageIds)
        {
            var targetDateStamp = this.CreateDateStamp(earliestReleaseDate);
            return this.GetPublications(
                null,
                null,
                " AND pub.MepsLanguageId IN (" + String.Join(",", galrinixLanguageIds) + ") " +
                "AND ((asset.GenerallyAvailableDate IS NOT NULL AND asset.GenerallyAvailableDate <= ? AND asset.GenerallyAvailableDate >= ?) OR (asset.GenerallyAvailableDate IS NULL AND asset.CatalogedOn >= ?))",
                null,
                this.CreateDateStamp(latestReleaseDate), targetDateStamp, targetDateStamp
            );
        }

        /// <summary>
        /// Rows are sorted by the CuratedAsset SortOrder through the CuratedSortOrder alias.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetCuratedAssets(uint galrinixLanguageId, uint curatedAssetType)
        {
            return this.GetPublications(
                ", ca.SortOrder as CuratedSortOrder",
                "INNER JOIN CuratedAsset AS ca ON ca.PublicationAssetId = asset.Id",
                "AND pub.MepsLanguageId = ? AND ca.ListType = ?",
                "ORDER BY CuratedSortOrder", galrinixLanguageId, curatedAssetType
            );
        }

        /// <summary>
        /// Joins through PublicationDocument; the language overload below binds language first and
        /// document second, matching its placeholders.
        /// </summary>
        public IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsContaining(uint documentId)
        {
            return this.GetPublications(null,null, "AND pub.Id IN (SELECT DISTINCT pd.PublicationId FROM PublicationDocument pd WHERE pd.DocumentId = ?) ", null, documentId);
        }

        public IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsContaining(uint documentId, uint galrinixLanguageId)
        {
            return this.GetPublications(null, null, "AND pub.MepsLanguageId = ? AND pub.Id IN (SELECT DISTINCT pd.PublicationId FROM PublicationDocument pd WHERE pd.DocumentId = ?) ", null, galrinixLanguageId, documentId);
        }

        /// <summary>
        /// date('now') is SQLite's current UTC date as yyyy-MM-dd text, compared here with the
        /// stored date as strings. Only assets not yet generally available qualify.
        /// </summary>
        public IEnumerable<uint> GetConventionReleaseDays(uint galrinixLanguage)
        {
            using (var connection = _db.OpenRead())
            {
                var conventionReleaseDayNumbers = connection.QueryScalars<uint>(@"
                    SELECT DISTINCT ConventionReleaseDayNumber 
                    FROM PublicationAsset 
                    WHERE MepsLanguageId = ?
                    AND ConventionReleaseDayNumber IS NOT NULL
                    AND GenerallyAvailableDate IS NOT NULL
                    AND GenerallyAvailableDate > date('now') 
                    ORDER BY ConventionReleaseDayNumber;"
                , galrinixLanguage);
                return conventionReleaseDayNumbers;
            }
        }

        /// <summary>
        /// Same availability test as GetConventionReleaseDays, but it returns the publications
        /// sorted by title.
        /// </summary>
        public IEnumerable<Publication_PublicationAssetDto> GetConventionReleases(uint galrinixLanguageId)
        {
            var whereStatement = " AND pub.MepsLanguageId = ? AND GenerallyAvailableDate IS NOT NULL AND GenerallyAvailableDate > date('now') ";

            return this.GetPublications(null, null, whereStatement, "ORDER BY pub.Title", galrinixLanguageId);
        }

        /// <summary>
        /// Finds publication ids for each addendum and deletes all their rows with
        /// FilterPublicationCommands in one transaction. This lookup has no Reserved or schema
        /// filter.
        /// </summary>
        public async Task ApplyAddenda(IEnumerable<PublicationAddendum> addenda)
        {
            using (var addendaTransaction = await _db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                try
                {
                    // Records whether foreign keys were on. Only in that case are they switched
                    // off here and checked at the end.
                    var checkForeignConstraints = addendaTransaction.ExecuteScalar<int>("PRAGMA foreign_keys;") == 1;

                    if (checkForeignConstraints)
                    {
                        addendaTransaction.Execute("PRAGMA foreign_keys=OFF;");
                    }

                    addendaTransaction.BeginTransaction();

                    var pubIDList = new List<int>();
                    foreach (var add in addenda)
                    {
                        // When LanguageIds is null, no language filter is applied; the ids are
                        // inlined into an IN list.
                        string languageFilter = string.Empty;

                        if (add.LanguageIds != null)
                        {
                            languageFilter = " AND MepsLanguageId IN (" + string.Join(",", add.LanguageIds) + ") ";
                        }

                        string issueTagFilter = string.Empty;

                        // An IssueTagNumber of 0 means no issue filter.
                        if (add.IssueTagNumber != default(int))
                        {
                            int issue = add.IssueTagNumber;

                            // A six-digit issue number is padded to eight digits, so 123456
                            // becomes 12345600 before the comparison.
                            if (issue.ToString().Length == 6)
                            {
                                issue = issue * 100;
                            }

                            issueTagFilter = string.Format(" AND IssueTagNumber = {0}", issue);
                        }

                        var lookupCmd = "SELECT Id FROM Publication WHERE KeySymbol = ? " + languageFilter + issueTagFilter;

                        var result = addendaTransaction.QueryScalars<int>(lookupCmd, add.KeySymbol);

                        if (result != null && result.Count() > 0)
                        {
                            pubIDList.AddRange(result);
                        }
                    }

                    // Ids from all addenda are deleted together; a repeated id only repeats an
                    // item in the IN list.
                    if (pubIDList.Count > 0)
                    {
                        foreach (var cmd in FilterPublicationCommands)
                        {
                            // Every "?" is replaced by the id list, for example "IN (4,9)", so
                            // these statements bind no parameters.
                            addendaTransaction.Execute(cmd.Replace("?", string.Join(",", pubIDList)));
                        }
                    }

                    if (checkForeignConstraints)
                    {
                        addendaTransaction.Execute("PRAGMA foreign_keys=ON;");
                        var checkFKConstraints = addendaTransaction.Query<ForeignKeyCheck>("PRAGMA foreign_key_check;");

                        if (checkFKConstraints.Any())
                        {
                            throw new Exception("ForeignKeyCheck failed on: " + String.Join(", ", checkFKConstraints));
                        }
                    }
                    addendaTransaction.Commit();

                }
                catch (Exception e)
                {
                    // Any failure, including a failed foreign-key check, undoes every delete
                    // before the exception propagates.
                    addendaTransaction.Rollback();
                    throw e;
                }
            }
            
        }

        /// <summary>
        /// Runs each statement on its own without a transaction; an index created before a failure
        /// stays in place.
        /// </summary>
        public async Task ApplyIndexes()
        {
            using (var indexConnection = await _db.OpenReadWriteAsync().ConfigureAwait(false))
            {
                foreach (var index in CatalogIndexes)
                {
                    indexConnection.Execute(index);
                }
            }
        }

        /// <summary>
        /// The select fragment must start with a comma and the where fragment with AND. The join
        /// and order fragments are full clauses, and a null fragment concatenates as an empty
        /// string. Fragments are raw SQL, while args bind to their "?" placeholders in order.
        /// </summary>
        private IReadOnlyList<Publication_PublicationAssetDto> GetPublications(
            string additionalSelectStatements,
            string additionalJoinStatements,
            string additionalWhereStatements,
            string orderByStatement,
            params object[] args)
        {
            using (var connection = _db.OpenRead())
            {
                var command =
                @"
                    SELECT  
                        prk.Symbol as PublicationRootKeySymbol, 
                        pub.MepsLanguageId,      
                        pub.PublicationTypeId,  
                        pub.IssueTagNumber,
                        pub.Title,
                        pub.IssueTitle,
                        pub.ShortTitle,
                        pub.CoverTitle,
                        pub.UndatedTitle,
                        pub.UndatedReferenceTitle,
                        pub.Year,
                        pub.Symbol,
                        pub.KeySymbol,
                        pub.Reserved,
                        asset.Id AS PublicationAssetId,
                        asset.PublicationId,
                        asset.Signature,
                        asset.Size,
                        asset.ExpandedSize,
                        asset.MimeType,
                        asset.SchemaVersion,
                        asset.MinPlatformVersion,
                        asset.CatalogedOn,
                        asset.LastUpdated,
                        asset.LastModified,
                        asset.GenerallyAvailableDate,
                        asset.ConventionReleaseDayNumber
                        "+ additionalSelectStatements +@"
                    FROM Publication pub 
                    JOIN PublicationAsset asset ON asset.PublicationId = pub.Id
                    JOIN PublicationRootKey prk ON prk.Id = pub.PublicationRootKeyId
                    "+ additionalJoinStatements + @"
                    WHERE asset.SchemaVersion <= ? 
                    "+ additionalWhereStatements + @"
                    "+ orderByStatement + ";";

                // The schema cap is prepended, so the first "?" (SchemaVersion) always takes
                // MaxPublicationSchema and the caller's args follow. For example, GetBibles binds
                // [9, 1].
                return connection.Query<Publication_PublicationAssetDto>(command, new object[] { MaxPublicationSchema }.Concat(args).ToArray());
            }
        }

        /// <summary>
        /// Produces year-month-day text with the month and day zero-padded and the year unpadded.
        /// It uses the offset's own calendar fields without converting to UTC and the invariant
        /// culture, so the stamp does not depend on locale.
        /// </summary>
        private string CreateDateStamp(DateTimeOffset targetDate)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}-{1:00}-{2:00}",
                targetDate.Year, targetDate.Month, targetDate.Day);
        }
    }
}
