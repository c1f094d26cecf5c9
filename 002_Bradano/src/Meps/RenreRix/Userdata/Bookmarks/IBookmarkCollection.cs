/*
 * Contracts for per-publication bookmarks: IBookmarkManager asynchronously yields an
 * IBookmarkCollection whose observable emits lookups, and each lookup keys the bookmark, its Bible
 * position and its document position by the same BookmarkIdentifier slot.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.Meps.RenreRix.Userdata.Bookmarks
{
    public interface IBookmarkCollection
    {
        IObservable<IBookmarkLookup> Bookmarks { get; }
    }

    public interface IBookmarkLookup
    {
        IDictionary<BookmarkIdentifier, Locations.IBookmark> AssignedBookmarks { get; }
        IDictionary<BookmarkIdentifier, BibleBookmarkLocation> AssignedBibleLocations { get; }
        IDictionary<BookmarkIdentifier, DocumentBookmarkLocation> AssignedDocumentLocations { get; }
    }

    public interface IBookmarkManager
    {
        Task<IBookmarkCollection> GetBookmarksAsync(PublicationLocation publication);
    }
}
