using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Bradano.Meps.RenreRix.Userdata.Reactive
{
    /// <summary>
    /// Helpers for System.Reactive streams.
    /// </summary>
    internal static class ReactiveEx
    {
        /// <summary>
        /// Connects the shared source on each subscription, so the first listener starts it and
        /// later ones connect again.
        /// </summary>
        internal static IObservable<T> LazyConnect<T>(this IConnectableObservable<T> connectable)
        {
            return Observable.Create<T>(observer =>
            {
                connectable.Connect();
                // Disposing the returned handle ends only this forwarding subscription, not the
                // connection; values, errors and completion are passed to the observer.
                return connectable.Subscribe(observer);
            });
        }
    }
}
