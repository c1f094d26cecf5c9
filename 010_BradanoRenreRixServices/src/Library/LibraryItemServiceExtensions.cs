using Bradano.RenreRix.Meps.Unit;
using System.Collections.Generic;
using System.Linq;

namespace Bradano.RenreRix.Services.Library
{
    /// <summary>
    /// Convenience extension methods for working with all publications, videos, audio, etc
    /// </summary>
    public static class LibraryItemServiceExtensions
    {
        /// <summary>
        /// Ignores the specified publications
        /// </summary>
        /// <typeparam name="TLibraryItem">publication or video, etc</typeparam>
        /// <param name="items">The items to check</param>
        /// <param name="pubType">The pubType to ignore</param>
        /// <returns></returns>
        public static IEnumerable<TLibraryItem> Ignore<TLibraryItem>(this IEnumerable<TLibraryItem> items, PublicationType pubType) 
            where TLibraryItem : ILibraryItem
        {
            // Filtering is lazy, so each enumeration runs the check again. Equals is called on the
            // item's value, so an item whose PublicationType is null throws here.
            return items.Where(q => !q.PublicationType.Equals(pubType));
        }
    }
}
