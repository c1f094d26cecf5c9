/*
 * Wraps book and chapter numbers in small value types that convert implicitly to and from int. A
 * ChapterLocation pairs the two to name one chapter. The implicit conversions let these values
 * serve directly in comparisons and as parts of MepsUnit's integer dictionary keys.
 */
namespace Bradano.Meps.MepsUnit.Entity
{
    /// <summary>
    /// A Bible book number, 1 (Genesis) to 66 (Revelation).
    /// </summary>
    public readonly struct BookNumber
    {
        public BookNumber(uint value) => Value = (int)value;

        public int Value { get; }

        public static implicit operator int(BookNumber number) => number.Value;
        /// <summary>
        /// Converting from int goes through uint to reach the uint constructor.
        /// </summary>
        public static implicit operator BookNumber(int value) => new BookNumber((uint)value);

        public override string ToString() => Value.ToString();
    }

    public readonly struct ChapterNumber
    {
        public ChapterNumber(uint value) => Value = (int)value;

        public int Value { get; }

        public static implicit operator int(ChapterNumber number) => number.Value;
        public static implicit operator ChapterNumber(int value) => new ChapterNumber((uint)value);

        public override string ToString() => Value.ToString();
    }

    public sealed class ChapterLocation
    {
        /// <summary>
        /// MepsUnit builds these with plain ints, which the implicit conversions turn into the two
        /// number types.
        /// </summary>
        public ChapterLocation(BookNumber bookNumber, ChapterNumber chapterNumber)
        {
            BookNumber = bookNumber;
            ChapterNumber = chapterNumber;
        }

        public BookNumber BookNumber { get; }
        public ChapterNumber ChapterNumber { get; }
    }
}
