/*
 * Read-only types that describe Bible editions, books, book names, citation separators and chapter
 * citations. Their constructors are internal, so only code in this assembly, MepsUnit among it,
 * creates them from database rows. Division and single-chapter status are derived from the stored
 * book number and chapter count.
 */
using System.Collections.Generic;

namespace Bradano.Meps.MepsUnit.Entity
{
    /// <summary>
    /// One edition of the Bible's numbering; verse ids are counted per edition.
    /// </summary>
    public sealed class BibleInfo
    {
        /// <summary>
        /// The Id is kept internal; MepsUnit uses it as the edition part of its lookup keys.
        /// </summary>
        internal BibleInfo(int id, string name)
        {
            Id = id;
            Name = name;
        }

        internal int Id { get; }
        public string Name { get; }
    }

    public enum BibleBookDivision
    {
        HebrewScriptures,
        ChristianGreekScriptures
    }

    public enum BibleBookGroup
    {
        /// <summary>
        /// Numbering starts at 1 because MepsUnit casts the stored BookGroup integer straight to
        /// this enum, so 1 is Pentateuch.
        /// </summary>
        Pentateuch = 1,
        History,
        Poetry,
        MajorProphets,
        MinorProphets,
        Gospels,
        Acts,
        PaulsLetters,
        OtherLetters,
        Revelation
    }

    public sealed class BibleBookInfo
    {
        internal BibleBookInfo(BookNumber bookNumber, int chapterCount)
        {
            BookNumber = bookNumber;
            // Keeps only whether the book has exactly one chapter; the count itself is not stored.
            IsSingleChapter = chapterCount == 1;
        }

        public BookNumber BookNumber { get; }
        public bool IsSingleChapter { get; }
    }

    public sealed class BookNames
    {
        internal BookNames(string standardBookName, string standardSingularBookName, string standardBookAbbreviation, string standardSingularBookAbbreviation, string officialBookAbbreviation)
        {
            StandardBookName = standardBookName;
            StandardSingularBookName = standardSingularBookName;
            StandardBookAbbreviation = standardBookAbbreviation;
            StandardSingularBookAbbreviation = standardSingularBookAbbreviation;
            OfficialBookAbbreviation = officialBookAbbreviation;
        }

        public string StandardBookName { get; }
        public string StandardSingularBookName { get; }
        public string StandardBookAbbreviation { get; }
        public string StandardSingularBookAbbreviation { get; }
        public string OfficialBookAbbreviation { get; }
    }

    public sealed class BibleBook
    {
        internal BibleBook(BibleBookInfo info, BookNames names, IReadOnlyList<ChapterLocation> chapters, BibleBookGroup group)
        {
            Info = info;
            Names = names;
            Chapters = chapters;
            Group = group;
        }

        public BibleBookInfo Info { get; }
        public BookNames Names { get; }
        public IReadOnlyList<ChapterLocation> Chapters { get; }
        public BibleBookGroup Group { get; }
        /// <summary>
        /// Books 1 to 39 fall in the Hebrew Scriptures and 40 onward in the Christian Greek
        /// Scriptures; book 40 gives ChristianGreekScriptures. The comparison uses BookNumber's
        /// implicit conversion to int.
        /// </summary>
        public BibleBookDivision Division => Info.BookNumber <= 39 ? BibleBookDivision.HebrewScriptures : BibleBookDivision.ChristianGreekScriptures;
    }

    public sealed class BibleCluesInfo
    {
        /// <summary>
        /// Holds the separator strings of one language, read from its BibleCluesInfo row.
        /// </summary>
        internal BibleCluesInfo(string separator, string rangeSeparator, string chapterVerseSeparator, string superscriptionTextFull)
        {
            Separator = separator;
            RangeSeparator = rangeSeparator;
            ChapterVerseSeparator = chapterVerseSeparator;
            SuperscriptionTextFull = superscriptionTextFull;
        }

        public string Separator { get; }
        public string RangeSeparator { get; }
        public string ChapterVerseSeparator { get; }
        public string SuperscriptionTextFull { get; }
    }

    /// <summary>
    /// The verses of one chapter that a citation covers.
    /// </summary>
    public sealed class BibleChapterCitation
    {
        /// <summary>
        /// MepsUnit gives verse numbers counted within this chapter. BookName is null when the
        /// language has no names for the book.
        /// </summary>
        internal BibleChapterCitation(ChapterLocation chapterLocation, BookNames bookName, int firstVerseNumber, int lastVerseNumber, bool isSingleChapterBook)
        {
            ChapterLocation = chapterLocation;
            BookName = bookName;
            FirstVerseNumber = firstVerseNumber;
            LastVerseNumber = lastVerseNumber;
            IsSingleChapterBook = isSingleChapterBook;
        }

        public ChapterLocation ChapterLocation { get; }
        public BookNames BookName { get; }
        public int FirstVerseNumber { get; }
        public int LastVerseNumber { get; }
        public bool IsSingleChapterBook { get; }

        /// <summary>
        /// Verse 0 stands for the superscription.
        /// </summary>
        public bool IncludesSuperscription => FirstVerseNumber == 0;
    }

    /// <summary>
    /// The books of one division of a Bible.
    /// </summary>
    public sealed class BibleSectionInfo
    {
        /// <summary>
        /// The title defaults to null when not given.
        /// </summary>
        internal BibleSectionInfo(IList<int> bibleBooks, string title = null)
        {
            BibleBooks = bibleBooks;
            Title = title;
        }

        public IList<int> BibleBooks { get; }
        public string Title { get; }
        /// <summary>
        /// Throws ArgumentOutOfRangeException when BibleBooks is empty.
        /// </summary>
        public int FirstBook => BibleBooks[0];
    }
}
