using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.RenreRix.Core.Utilities;

namespace Bradano.RenreRix.Core.Linq
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Keeps the first item for each key, in the original order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(keySelector(item)));
        }

        /// <summary>
        /// The items whose search key contains the filter text; an empty filter keeps them all.
        /// </summary>
        public static IList<T> Filter<T>(this IEnumerable<T> source, string filter, bool caseSensitive)
            where T : ISearchable<string>
        {
            if (string.IsNullOrEmpty(filter))
                return source.ToList();

            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return source.Where(item => item.SearchKey?.IndexOf(filter, comparison) >= 0).ToList();
        }
    }

    public static class IntExtensions
    {
        /// <summary>
        /// The candidate nearest to the value; on a tie the smaller one. No candidates gives the
        /// value itself.
        /// </summary>
        public static int FindClosest(this int value, IEnumerable<int> candidates)
        {
            return candidates
                .OrderBy(candidate => Math.Abs((long)candidate - value))
                .ThenBy(candidate => candidate)
                .Select(candidate => (int?)candidate)
                .FirstOrDefault() ?? value;
        }
    }
}
