/*
 * Defines ten fixed bookmark slots numbered 0 to 9, and a bookmark contract with a slot, title,
 * subtitle and asynchronous clear.
 */
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Userdata.Locations
{
    public enum BookmarkIdentifier
    {
        Bookmark1 = 0,
        Bookmark2,
        Bookmark3,
        Bookmark4,
        Bookmark5,
        Bookmark6,
        Bookmark7,
        Bookmark8,
        Bookmark9,
        Bookmark10,
    }

    public interface IBookmark
    {
        BookmarkIdentifier Identifier { get; }
        string Title { get; }
        string Subtitle { get; }
        
        Task ClearAsync();
    }
}
