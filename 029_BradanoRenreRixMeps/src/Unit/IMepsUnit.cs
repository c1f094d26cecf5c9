using System.Collections.Generic;
using System.Globalization;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Meps.Unit
{
    /// <summary>
    /// Languages and Bible data of the bundled MEPS unit.
    /// </summary>
    public interface IMepsUnit
    {
        /// <summary>
        /// Null when the unit has no language with this id.
        /// </summary>
        Language GetLanguage(int languageId);

        /// <summary>
        /// Null when the unit has no language with this symbol.
        /// </summary>
        Language GetLanguage(string symbol);

        Language GetLanguageById(uint languageId);

        /// <summary>
        /// The language whose IETF code matches the culture, else the one matching its neutral
        /// culture, else English.
        /// </summary>
        Language GetBestUiLanguage(CultureInfo culture);

        /// <summary>
        /// Language id to the language's name in the given UI language.
        /// </summary>
        IReadOnlyDictionary<int, string> GetAllLocalizedLanguageNames(int uiLanguageId);

        IEnumerable<BibleInfo> GetBibleInfos();

        BibleBook GetBibleBook(int bookNumber, BibleInfo bibleInfo, LanguageId language);

        BibleCluesInfo GetBibleCluesInfo(BibleInfo bibleInfo, LanguageId language);

        IEnumerable<BibleChapterCitation> GetBibleChapterCitations(BibleInfo bibleInfo, LanguageId language, int firstVerseId, int lastVerseId);

        int? GetVerseId(BibleInfo bibleInfo, BookNumber bookNumber, ChapterNumber chapterNumber, int verseNumber);
    }
}
