/*
 * Loads a read-only SQLite unit database once into lists and dictionaries, then answers queries
 * about languages, Bible books, book names, separators and verse ids from memory. Verse counts per
 * chapter, stored per edition and book, drive both directions of the verse-id arithmetic.
 * GetVerseId adds up the verses before a given verse. GetBibleChapterCitations walks the same
 * counts to cut a range of verse ids into chapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.Meps.MepsUnit
{
    /// <summary>
    /// The languages and Bible data of a MEPS unit database, read once into memory.
    /// </summary>
    public sealed class MepsUnit
    {
        /// <summary>
        /// The key is the edition id and book number. The array holds one verse count per chapter,
        /// with index 0 for chapter 1, so its length is the chapter count.
        /// </summary>
        private readonly Dictionary<(int info, int book), int[]> _verseCounts;
        /// <summary>
        /// Built from the same rows as _verseCounts, so both have the same keys.
        /// </summary>
        private readonly Dictionary<(int info, int book), BibleBookGroup> _bookGroups;
        /// <summary>
        /// Keyed by book and language only, so all editions share the same names.
        /// </summary>
        private readonly Dictionary<(int book, int language), BookNames> _bookNames;
        private readonly Dictionary<int, BibleCluesInfo> _clues;

        /// <summary>
        /// ToDictionary throws ArgumentException on duplicate keys, for example two BibleBook rows
        /// for the same edition and book.
        /// </summary>
        private MepsUnit(SQLiteConnection db)
        {
            Languages = db.Query<LanguageRow>("SELECT * FROM Language ORDER BY LanguageId")
                .Select(row => new Language((LanguageId)row.LanguageId, row.Symbol, row.EnglishName, row.VernacularName, row.PrimaryIetfCode, new Script(row.ScriptName, row.IsRightToLeft), row.IsSignLanguage))
                .ToList();
            BibleInfos = db.Query<BibleInfoRow>("SELECT * FROM BibleInfo ORDER BY BibleInfoId")
                .Select(row => new BibleInfo(row.BibleInfoId, row.Name))
                .ToList();
            var books = db.Query<BibleBookRow>("SELECT * FROM BibleBook");
            // VerseCounts is comma-separated: "31,25,24" becomes [31, 25, 24], a book of three
            // chapters. int.Parse throws on an empty or non-numeric piece.
            _verseCounts = books.ToDictionary(row => (row.BibleInfoId, row.BookNumber), row => row.VerseCounts.Split(',').Select(int.Parse).ToArray());
            _bookGroups = books.ToDictionary(row => (row.BibleInfoId, row.BookNumber), row => (BibleBookGroup)row.BookGroup);
            _bookNames = db.Query<BookNameRow>("SELECT * FROM BibleBookName")
                .ToDictionary(row => (row.BookNumber, row.LanguageId), row => new BookNames(row.StandardBookName, row.StandardSingularBookName, row.StandardBookAbbreviation, row.StandardSingularBookAbbreviation, row.OfficialBookAbbreviation));
            _clues = db.Query<CluesRow>("SELECT * FROM BibleCluesInfo")
                .ToDictionary(row => row.LanguageId, row => new BibleCluesInfo(row.Separator, row.RangeSeparator, row.ChapterVerseSeparator, row.SuperscriptionTextFull));
        }

        public IReadOnlyList<Language> Languages { get; }

        public IReadOnlyList<BibleInfo> BibleInfos { get; }

        /// <summary>
        /// Runs the load on the thread pool. The connection is disposed once the constructor
        /// returns, which is possible because everything has been copied into memory.
        /// </summary>
        public static Task<MepsUnit> FromSqliteDbAsync(string dbPath)
        {
            return Task.Run(() =>
            {
                using var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly);
                return new MepsUnit(db);
            });
        }

        /// <summary>
        /// Null when the edition has no such book or the language has no names for it.
        /// </summary>
        public BibleBook GetBibleBook(int bookNumber, BibleInfo info, LanguageId language)
        {
            // Both the edition's verse counts and the language's names must exist; either missing
            // gives null.
            if (!_verseCounts.TryGetValue((info.Id, bookNumber), out var verseCounts) || !_bookNames.TryGetValue((bookNumber, (int)language), out var names))
            {
                return null;
            }
            var chapters = Enumerable.Range(1, verseCounts.Length)
                .Select(chapter => new ChapterLocation(bookNumber, chapter))
                .ToList();
            // The group lookup cannot miss, because _bookGroups shares its keys with _verseCounts.
            return new BibleBook(new BibleBookInfo(bookNumber, verseCounts.Length), names, chapters, _bookGroups[(info.Id, bookNumber)]);
        }

        /// <summary>
        /// Null when the language has no BibleCluesInfo row.
        /// </summary>
        public BibleCluesInfo GetBibleCluesInfo(LanguageId language) => _clues.TryGetValue((int)language, out var clues) ? clues : null;

        /// <summary>
        /// Verse ids count the edition's verses from 1, book by book and chapter by chapter. Null
        /// when the edition has no such verse.
        /// </summary>
        public int? GetVerseId(BibleInfo info, int bookNumber, int chapterNumber, int verseNumber)
        {
            // Chapter and verse are 1-based and checked against the stored counts, so verse 0 or
            // chapter 0 give null.
            if (!_verseCounts.TryGetValue((info.Id, bookNumber), out var verseCounts)
                || chapterNumber < 1 || chapterNumber > verseCounts.Length
                || verseNumber < 1 || verseNumber > verseCounts[chapterNumber - 1])
            {
                return null;
            }
            // Given book 1 = [31, 25] and book 2 = [22], book 1 chapter 2 verse 3 gives 0 + 31 + 3
            // = 34, and book 2 chapter 1 verse 5 gives 56 + 0 + 5 = 61.
            return CountVersesBefore(info, bookNumber) + verseCounts.Take(chapterNumber - 1).Sum() + verseNumber;
        }

        /// <summary>
        /// Splits the verses from firstVerseId to lastVerseId into one citation per chapter.
        /// </summary>
        public IEnumerable<BibleChapterCitation> GetBibleChapterCitations(BibleInfo info, LanguageId language, int firstVerseId, int lastVerseId)
        {
            // Holds the id of the last verse of the latest chapter passed. Books go in ascending
            // number so the ids match GetVerseId.
            var verseId = 0;
            foreach (var book in _verseCounts.Keys.Where(key => key.info == info.Id).Select(key => key.book).OrderBy(book => book))
            {
                var verseCounts = _verseCounts[(info.Id, book)];
                for (var chapter = 1; chapter <= verseCounts.Length; chapter++)
                {
                    var chapterFirst = verseId + 1;
                    verseId += verseCounts[chapter - 1];
                    // Skips chapters that lie wholly before firstVerseId or wholly after
                    // lastVerseId.
                    if (verseId < firstVerseId || chapterFirst > lastVerseId)
                    {
                        continue;
                    }
                    // Leaves names null when the language has no names for the book.
                    _bookNames.TryGetValue((book, (int)language), out var names);
                    // Given book 1 = [31, 25] and ids 30 to 34: chapter 1 (ids 1 to 31) yields
                    // verses 30 to 31, and chapter 2 (ids 32 to 56) yields max(30,32) − 32 + 1 = 1
                    // to min(34,56) − 32 + 1 = 3. Results are produced lazily as the caller
                    // enumerates.
                    yield return new BibleChapterCitation(
                        new ChapterLocation(book, chapter),
                        names,
                        Math.Max(firstVerseId, chapterFirst) - chapterFirst + 1,
                        Math.Min(lastVerseId, verseId) - chapterFirst + 1,
                        verseCounts.Length == 1);
                }
            }
        }

        /// <summary>
        /// Sums every chapter of every lower-numbered book in the edition; book numbers with no row
        /// add nothing.
        /// </summary>
        private int CountVersesBefore(BibleInfo info, int bookNumber) =>
            _verseCounts.Where(entry => entry.Key.info == info.Id && entry.Key.book < bookNumber).Sum(entry => entry.Value.Sum());

        /// <summary>
        /// sqlite-net's Query fills these row classes by matching property names to column names.
        /// </summary>
        private sealed class LanguageRow
        {
            public int LanguageId { get; set; }
            public string Symbol { get; set; }
            public string EnglishName { get; set; }
            public string VernacularName { get; set; }
            public string PrimaryIetfCode { get; set; }
            public string ScriptName { get; set; }
            public bool IsRightToLeft { get; set; }
            public bool IsSignLanguage { get; set; }
        }

        private sealed class BibleInfoRow
        {
            public int BibleInfoId { get; set; }
            public string Name { get; set; }
        }

        private sealed class BibleBookRow
        {
            public int BibleInfoId { get; set; }
            public int BookNumber { get; set; }
            public int BookGroup { get; set; }
            public string VerseCounts { get; set; }
        }

        private sealed class BookNameRow
        {
            public int BookNumber { get; set; }
            public int LanguageId { get; set; }
            public string StandardBookName { get; set; }
            public string StandardSingularBookName { get; set; }
            public string StandardBookAbbreviation { get; set; }
            public string StandardSingularBookAbbreviation { get; set; }
            public string OfficialBookAbbreviation { get; set; }
        }

        private sealed class CluesRow
        {
            public int LanguageId { get; set; }
            public string Separator { get; set; }
            public string RangeSeparator { get; set; }
            public string ChapterVerseSeparator { get; set; }
            public string SuperscriptionTextFull { get; set; }
        }
    }
}
