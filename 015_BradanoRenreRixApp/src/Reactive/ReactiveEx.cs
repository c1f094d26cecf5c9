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
    }
}
