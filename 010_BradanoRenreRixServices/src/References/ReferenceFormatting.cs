/*
 * Extension helpers that turn publication extracts, links and Bible citations into display text.
 * Both public FormatVerseLocation overloads collect the book names, chapter, verse bounds,
 * superscription flag and single-chapter flag from different inputs, then hand them to one private
 * formatter. That formatter takes its separators from BibleCluesInfo and asks GetName for the
 * wanted form of the book name. The label parsers cut out the text that follows a span with a
 * given class in a caption string.
 */
using System;

using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Services.References
{
    public static class ReferenceFormatting
    {
        public enum BookNameFormat
        {
            Standard,
            StandardAbbreviation,
            OfficialAbbreviation,
        }

        public static string ParseLocationLabel(this Extract extract)
        {
            return ParseExtractLabel(extract.Caption, "eloc");
        }

        public static string ParseTitleLabel(this Extract extract)
        {
            return ParseExtractLabel(extract.Caption, "etitle");
        }

        public static string ParseTitleLabel(this InternalLink link)
        {
            return ParseExtractLabel(link.Caption, "etitle");
        }
        
        /// <summary>
        /// A first verse number of 0 is treated as a range that starts at the superscription.
        /// </summary>
        public static string FormatVerseLocation(BibleBook book, ChapterNumber chapter, int firstVerseNumber, int lastVerseNumber,
            BibleCluesInfo clues, BookNameFormat format)
        {
            return FormatVerseLocation(book.Names, chapter, firstVerseNumber, lastVerseNumber,
                firstVerseNumber == 0, book.Info.IsSingleChapter, clues, format);
        }

        public static string FormatVerseLocation(this BibleChapterCitation verses, BibleCluesInfo clues,
            BookNameFormat format)
        {
            return FormatVerseLocation(verses.BookName, verses.ChapterLocation.ChapterNumber,
                (int) verses.FirstVerseNumber, (int) verses.LastVerseNumber, verses.IncludesSuperscription,
                verses.IsSingleChapterBook, clues, format);
        }

        private static string FormatVerseLocation(BookNames bookNames, ChapterNumber chapter, int firstVerseNumber,
            int lastVerseNumber, bool includesSuperscription, bool isSingleChapterBook, BibleCluesInfo clues,
            BookNameFormat format)
        {
            // With a superscription, its full text takes the place of the first verse number,
            // while the last verse number is still printed.
            string verseLabel = includesSuperscription
                ? clues.SuperscriptionTextFull
                : firstVerseNumber.ToString();

            var verseRange = lastVerseNumber - firstVerseNumber;

            // Verses 3 to 5 give a range of 2, so the result is 3, then RangeSeparator, then 5.
            // Verses 3 to 4 give a range of 1, so the result is 3, then Separator and a space,
            // then 4. A range of 0 or less prints only the first label.
            string verseFinal = verseRange > 0
                ? $"{verseLabel}{(verseRange > 1 ? clues.RangeSeparator : clues.Separator + " ")}{lastVerseNumber}"
                : verseLabel;

            // Single-chapter books leave out the chapter number and the chapter-verse separator.
            return isSingleChapterBook
                ? $"{GetName(bookNames, format)} {verseFinal}"
                : $"{GetName(bookNames, format)} {chapter}{clues.ChapterVerseSeparator}{verseFinal}";
        }

        private static string GetName(this BookNames names, BookNameFormat format)
        {
            switch (format)
            {
                case BookNameFormat.OfficialAbbreviation:
                    return names.OfficialBookAbbreviation;
                case BookNameFormat.StandardAbbreviation:
                    return names.StandardSingularBookAbbreviation;
                // Any value outside the enum falls through to the standard singular name.
                default:
                case BookNameFormat.Standard:
                    return names.StandardSingularBookName;
            }
        }

        private static string ParseExtractLabel(string spanElement, string className)
        {
            // Appending the closing quote and '>' makes the search match only a class attribute
            // that closes its opening tag, such as class="eloc">.
            className += "\">";

            if (!spanElement.Contains(className))
            {
                // A caption without that class is returned whole and unchanged.
                return spanElement;
            }

            var startElement = spanElement.IndexOf(className) + className.Length;
            spanElement = spanElement.Substring(startElement);

            // The label ends at the next tag, so a span with class eloc that wraps John 3:16
            // yields "John 3:16".
            var end = spanElement.IndexOf('<');

            return spanElement.Substring(0, end);
        }
    }
}
