/*
 * Rx helpers for filtering out nulls and chaining update steps.
 */
using System;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Lifecycle;

namespace Bradano.Meps.RenreRix.Catalog.Reactive
{
    internal static class ReactiveEx
    {
        internal static IObservable<T> WhereNotNull<T>(this IObservable<T> source)
            where T : class
        {
            // OfType drops nulls, since null never passes its type test.
            return source.OfType<T>();
        }

        internal static IObservable<CatalogUpdateException> SelectOnSuccess(
            this IObservable<CatalogUpdateException> source,
            Func<IObservable<CatalogUpdateException>> selector)
        {
            // A null error counts as success and runs selector's next step; a non-null error
            // passes through unchanged.
            return source
                .SelectMany(error => error != null ? Observable.Return(error) : selector());
        }
    }
}
