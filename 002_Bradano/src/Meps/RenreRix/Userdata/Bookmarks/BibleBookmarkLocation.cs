/*
 * Holds a Bible bookmark position: book, chapter and optional verse.
 */
namespace Bradano.Meps.RenreRix.Userdata.Bookmarks
{
    public sealed class BibleBookmarkLocation
    {
        public uint BookNumber { get; }
        public uint Chapter { get; }
        public uint? VerseId { get; }
    }
}
