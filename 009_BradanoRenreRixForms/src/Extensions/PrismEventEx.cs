/*
 * Wraps a Prism PubSubEvent as a cold Rx observable that holds one Prism subscription per
 * observer.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Prism.Events;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class PrismEventEx
    {
        public static IObservable<T> AsObservable<T>(this PubSubEvent<T> prismEvent)
        {
            return Observable.Create<T>(observer =>
            {
                // Passing true keeps a strong reference to OnNext, so the subscription lasts until
                // the returned disposable unsubscribes it by token.
                SubscriptionToken subscriptionToken = prismEvent.Subscribe(observer.OnNext, true);
                return Disposable.Create(() => prismEvent.Unsubscribe(subscriptionToken));
            });
        }
    }
}
