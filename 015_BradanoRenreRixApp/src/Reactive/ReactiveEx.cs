using System;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.Reactive
{
    public static class ReactiveEx
    {
        /// <summary>
        /// Pairs each value with the one before it (seed for the first) and emits the selector's
        /// result.
        /// </summary>
        public static IObservable<TResult> ComparePrevious<T, TResult>(this IObservable<T> source, T seed, Func<T, T, TResult> selector)
        {
            return source
                .Scan((previous: seed, current: seed), (pair, current) => (pair.current, current))
                .Select(pair => selector(pair.previous, pair.current));
        }

        /// <summary>
        /// Drops the nulls of a sequence of nullable values and unwraps the rest.
        /// </summary>
        public static IObservable<T> OfNonnullType<T>(this IObservable<T?> source) where T : struct
        {
            return source.Where(value => value.HasValue).Select(value => value.Value);
        }
    }
}
