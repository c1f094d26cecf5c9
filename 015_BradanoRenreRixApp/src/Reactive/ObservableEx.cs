/*
 * Keeps the element type unchanged, so nullable values stay wrapped, unlike the struct overload in
 * ReactiveEx, which unwraps them.
 */
using System;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.Reactive
{
    public static class ObservableEx
    {
        /// <summary>
        /// Drops the null values.
        /// </summary>
        public static IObservable<T> OfNonnullType<T>(this IObservable<T> source)
        {
            return source.Where(value => value != null);
        }
    }
}
