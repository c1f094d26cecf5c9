/*
 * Identifies a Bible chapter by book and chapter number; equality and hash cover both fields, so
 * equal pairs act as one dictionary key, as in ItemsByBibleChapter.
 */
namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public sealed class BibleChapterLocation
    {
        public BibleChapterLocation(uint bookNumber, uint chapter)
        {
            BookNumber = bookNumber;
            Chapter = chapter;
        }


        public uint BookNumber { get; }
        public uint Chapter { get; }


        public override bool Equals(object obj) => obj is BibleChapterLocation q
            && BookNumber == q.BookNumber
            && Chapter == q.Chapter;

        public override int GetHashCode() =>
            ((unchecked(1251217323 * -1521134295) + BookNumber.GetHashCode()) * -1521134295)
            + Chapter.GetHashCode();
    }
}
