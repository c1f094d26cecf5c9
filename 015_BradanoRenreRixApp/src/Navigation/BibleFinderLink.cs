/*
 * Holds a Bible location (book, chapter, optional verse range) and turns it into a video media key
 * by combining it with a Bible publication's key symbol and language.
 */
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.App.Navigation
{
    public sealed class BibleFinderLink
    {
        public BibleFinderLink(
            int bookNumber,
            int chapterNumber,
            LinkRange? verseRange)
        {
            BookNumber = bookNumber;
            ChapterNumber = chapterNumber;
            VerseRange = verseRange;
        }

        public int BookNumber { get; }

        public int ChapterNumber { get; }

        public LinkRange? VerseRange { get; }
    }

    public static class FinderLinkEx
    {
        /// <summary>
        /// The chapter number becomes the media key's track and the verse range is ignored, so
        /// links that differ only in verses give the same key.
        /// </summary>
        public static MediaKey ToMediaKey(
            this BibleFinderLink link,
            IPublicationKey bibleKey) =>
            new MediaKey.Builder()
            {
                MediaType = MediaType.Video,
                KeySymbol = bibleKey.KeySymbol,
                BookNumber = link.BookNumber,
                Track = link.ChapterNumber,
                MepsLanguage = bibleKey.MepsLanguage
            }.Build();
    }
}
