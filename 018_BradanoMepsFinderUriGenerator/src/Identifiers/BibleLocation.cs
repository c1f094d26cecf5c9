namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    /// <summary>
    /// A verse location, or a whole-chapter location when Verse is null. Book, chapter and verse
    /// are not range-checked; the generator formats them to 2, 3 and 3 digits, so larger values
    /// widen the block and the parser cannot read it back.
    /// </summary>
    public sealed class BibleLocation
    {
        private BibleLocation(int book, int chapter, int? verse)
        {
            this.Book = book;
            this.Chapter = chapter;
            this.Verse = verse;
        }

        /// <summary>
        /// Gets the verse's book.
        /// </summary>
        public int Book { get; }

        /// <summary>
        /// Gets the verse's chapter.
        /// </summary>
        public int Chapter { get; }

        /// <summary>
        /// Gets the verse number.
        /// </summary>
        public int? Verse { get; }

        /// <summary>
        /// Gets a value indicating whether or not the <see cref="BibleLocation"/> is whole chapter or a specific verse.
        /// </summary>
        public bool IsWholeChapter => this.Verse == null;

        /// <summary>
        /// Creates a <see cref="BibleLocation"/> object with the passed book, chapter, and verse information.
        /// </summary>
        /// <param name="book">The book number.</param>
        /// <param name="chapter">The chapter number.</param>
        /// <param name="verse">The verse number.</param>
        public static BibleLocation MakeVerseLocation(int book, int chapter, int verse)
        {
            return new BibleLocation(book, chapter, verse);
        }

        /// <summary>
        /// Creates a <see cref="BibleLocation"/> object with the passed book and chapter information.
        /// </summary>
        /// <param name="book">The book number.</param>
        /// <param name="chapter">The chapter number.</param>
        public static BibleLocation MakeChapterLocation(int book, int chapter)
        {
            return new BibleLocation(book, chapter, null);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is BibleLocation target))
            {
                return false;
            }

            return this.Book == target.Book && this.Chapter == target.Chapter && this.Verse == target.Verse;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Verse is not part of the hash, so a chapter location and all the verses in it share
            // one hash.
            return Chapter * Book;
        }
    }
}
