/*
 * Extends Publication with Bible queries that go through its BibleBook and BibleChapter tables:
 * books and their documents, chapter videos and per-verse markers, and the two-way split of books
 * into sections titled from the table of contents. Each property and method runs fresh queries on
 * every call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Meps.JWPub
{
    /// <summary>
    /// A Bible: one document per book and per chapter, whose verses are the chapter's paragraphs.
    /// </summary>
    internal sealed class Bible : Publication, IBible
    {
        internal Bible(IPublicationCard card, JwpubManifest manifest, string folder, IReadableSqliteDb db, BibleInfo bibleInfoForCitations)
            : base(card, manifest, folder, db, bibleInfoForCitations)
        {
        }

        /// <summary>
        /// Lists each book once, in ascending order, when at least one of its chapter documents is
        /// linked to a video.
        /// </summary>
        public IEnumerable<BibleBookNumber> BooksWithVideos =>
            Select(row => new BibleBookNumber(row.Int("BookNumber")),
                "SELECT DISTINCT c.BookNumber FROM BibleChapter c JOIN DocumentMultimedia dm ON dm.DocumentId = c.DocumentId JOIN Multimedia m ON m.MultimediaId = dm.MultimediaId " +
                "WHERE m.MajorType = ? ORDER BY c.BookNumber", (int)MajorMediaType.Video);

        /// <summary>
        /// Books up to 39 form one group and the rest another; descending order on the key puts the
        /// first group first. With books 1 to 66, section 0 holds 1 to 39 and section 1 holds 40 to
        /// 66; with only 40 to 66 present, that single group takes index 0 and so the first title.
        /// </summary>
        public IEnumerable<BibleSectionInfo> Sections =>
            GetBookNumbers()
                .GroupBy(book => book <= 39)
                .OrderByDescending(division => division.Key)
                .Select((division, index) => new BibleSectionInfo(division.ToList(),
                    // Titled by the Bible's top contents entries, one per section in order.
                    GetPublicationViewItems().Where(item => item.ParentPublicationViewItemId == -1).ElementAtOrDefault(index)?.Title));

        /// <summary>
        /// Returns null unless this Bible has the book, so a number valid elsewhere is not passed
        /// on.
        /// </summary>
        public BibleBookNumber? ResolveBookNumber(BookNumber bookNumber) =>
            GetBookNumbers().Contains(bookNumber.Value) ? new BibleBookNumber(bookNumber.Value) : (BibleBookNumber?)null;

        public Document GetBookDocument(BookNumber bookNumber) =>
            Select(row => new Document(row), "SELECT d.* FROM Document d JOIN BibleBook b ON b.BookDocumentId = d.DocumentId WHERE b.BookNumber = ?", bookNumber.Value).FirstOrDefault();

        /// <summary>
        /// The cast to nullable makes FirstOrDefault return null, not book 0, when the document is
        /// neither a book nor a chapter document.
        /// </summary>
        public BibleBookNumber? GetBookNumberForDocument(Document document) =>
            Select(row => new BibleBookNumber(row.Int("BookNumber")),
                "SELECT BookNumber FROM BibleBook WHERE BookDocumentId = ? UNION SELECT BookNumber FROM BibleChapter WHERE DocumentId = ?",
                document.DocumentId, document.DocumentId).Cast<BibleBookNumber?>().FirstOrDefault();

        public Multimedia FindMultimediaForBibleChapter(ChapterLocation chapterLocation, MajorMediaType type = MajorMediaType.Video) =>
            Select(row => new Multimedia(row),
                "SELECT m.* FROM Multimedia m JOIN DocumentMultimedia dm ON dm.MultimediaId = m.MultimediaId JOIN BibleChapter c ON c.DocumentId = dm.DocumentId " +
                "WHERE c.BookNumber = ? AND c.ChapterNumber = ? AND m.MajorType = ?",
                chapterLocation.BookNumber.Value, chapterLocation.ChapterNumber.Value, (int)type).FirstOrDefault();

        /// <summary>
        /// Only verse-linked marker locations count; for each verse the marker with the earliest
        /// StartTimeTicks is kept, because the ordering puts it first in its group.
        /// </summary>
        public IReadOnlyDictionary<BibleVerseId, VideoMarker> GetMediaMarkers(BibleBookNumber book, uint chapter) =>
            Select(row => (verse: new BibleVerseId(row.Int("BibleVerseId")), marker: new VideoMarker(row)),
                    "SELECT m.*, l.BibleVerseId FROM VideoMarker m JOIN VideoMarkerLocation l ON l.VideoMarkerId = m.VideoMarkerId JOIN BibleChapter c ON c.DocumentId = l.DocumentId " +
                    "WHERE c.BookNumber = ? AND c.ChapterNumber = ? AND l.BibleVerseId IS NOT NULL ORDER BY l.BibleVerseId, m.StartTimeTicks",
                    book.Value, (int)chapter)
                .GroupBy(entry => entry.verse)
                .ToDictionary(group => group.Key, group => group.First().marker);

        /// <summary>
        /// Picks the widest Sqr image of the manifest and returns its full path, or null if there
        /// is none.
        /// </summary>
        public string GetShareDialogImage() =>
            Manifest.Publication.Images
                .Where(image => image.Type == ImageType.Sqr)
                .OrderByDescending(image => image.Width)
                .Select(image => Path.Combine(_folder, image.FileName))
                .FirstOrDefault();

        private List<int> GetBookNumbers() => Select(row => row.Int("BookNumber"), "SELECT BookNumber FROM BibleBook ORDER BY BookNumber");
    }
}
