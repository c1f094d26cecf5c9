/*
 * Wraps a Prism PubSubEvent as an observable. Each subscriber gets its own strongly held Prism
 * subscription, which disposing the subscription unsubscribes through its token.
 */
using Prism.Events;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Bradano.RenreRix.App.Extensions
{
    public static class PrismEventEx
    {
        public static IObservable<T> AsObservable<T>(this PubSubEvent<T> prismEvent) =>
            Observable.Create<T>(observer =>
            {
                var token = prismEvent.Subscribe(observer.OnNext, true);

                return Disposable.Create(() => prismEvent.Unsubscribe(token));
            });
    }
}
