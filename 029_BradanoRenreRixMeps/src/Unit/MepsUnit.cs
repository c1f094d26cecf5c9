/*
 * Wraps an in-memory MEPS unit and a readable database behind IMepsUnit. Language lookups and
 * Bible queries are answered from the unit, while localized language names are queried from the
 * database on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Meps.Unit
{
    /// <summary>
    /// The app's view of a MEPS unit: the unit read into memory, and its database for the
    /// localized language names.
    /// </summary>
    public sealed class MepsUnit : IMepsUnit
    {
        private readonly global::Bradano.Meps.MepsUnit.MepsUnit _unit;
        private readonly IReadableSqliteDb _db;

        public MepsUnit(global::Bradano.Meps.MepsUnit.MepsUnit unit, IReadableSqliteDb db)
        {
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// When no language matches, FirstOrDefault returns the type's default value.
        /// </summary>
        public Language GetLanguage(int languageId) => _unit.Languages.FirstOrDefault(language => (int)language.Id == languageId);

        public Language GetLanguage(string symbol) => _unit.Languages.FirstOrDefault(language => language.Symbol == symbol);

        public Language GetLanguageById(uint languageId) => GetLanguage((int)languageId);

        /// <summary>
        /// The search tries, in order, the full culture name such as "pt-BR", then its two-letter
        /// code such as "pt", both against PrimaryIetfCode ignoring case and skipping sign
        /// languages. If neither matches, it falls back to English.
        /// </summary>
        public Language GetBestUiLanguage(CultureInfo culture)
        {
            return _unit.Languages.FirstOrDefault(language => !language.IsSignLanguage && string.Equals(language.PrimaryIetfCode, culture.Name, StringComparison.OrdinalIgnoreCase))
                ?? _unit.Languages.FirstOrDefault(language => !language.IsSignLanguage && string.Equals(language.PrimaryIetfCode, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                ?? GetLanguage((int)LanguageId.English);
        }

        /// <summary>
        /// A connection is opened and disposed on each call. ToDictionary throws if the table holds
        /// two names for the same LanguageId and UI language.
        /// </summary>
        public IReadOnlyDictionary<int, string> GetAllLocalizedLanguageNames(int uiLanguageId)
        {
            using var connection = _db.OpenRead();
            return connection.Query<LocalizedName>("SELECT LanguageId, Name FROM LocalizedLanguageName WHERE UiLanguageId = ?", uiLanguageId)
                .ToDictionary(row => row.LanguageId, row => row.Name);
        }

        public IEnumerable<BibleInfo> GetBibleInfos() => _unit.BibleInfos;

        public BibleBook GetBibleBook(int bookNumber, BibleInfo bibleInfo, LanguageId language) => _unit.GetBibleBook(bookNumber, bibleInfo, language);

        public BibleCluesInfo GetBibleCluesInfo(BibleInfo bibleInfo, LanguageId language) => _unit.GetBibleCluesInfo(language);

        public IEnumerable<BibleChapterCitation> GetBibleChapterCitations(BibleInfo bibleInfo, LanguageId language, int firstVerseId, int lastVerseId) =>
            _unit.GetBibleChapterCitations(bibleInfo, language, firstVerseId, lastVerseId);

        public int? GetVerseId(BibleInfo bibleInfo, BookNumber bookNumber, ChapterNumber chapterNumber, int verseNumber) =>
            _unit.GetVerseId(bibleInfo, bookNumber, chapterNumber, verseNumber);

        /// <summary>
        /// Row type for SQLite's Query&lt;T&gt;, which fills these properties from the LanguageId
        /// and Name columns by name.
        /// </summary>
        private sealed class LocalizedName
        {
            public int LanguageId { get; set; }
            public string Name { get; set; }
        }
    }
}
