// Stand-in for the Prism.Events event aggregator (Prism.Core), written from this app's callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// Keeps an event's subscriptions; subscriptions whose subscriber was collected are dropped
    /// at the next publish.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<IEventSubscription> _subscriptions = new List<IEventSubscription>();

        /// <summary>
        /// Where UIThread subscribers run; null runs them on the publishing thread.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        protected ICollection<IEventSubscription> Subscriptions => _subscriptions;

        protected SubscriptionToken InternalSubscribe(IEventSubscription eventSubscription)
        {
            eventSubscription.SubscriptionToken = new SubscriptionToken(Unsubscribe);
            lock (_subscriptions)
            {
                _subscriptions.Add(eventSubscription);
            }
            return eventSubscription.SubscriptionToken;
        }

        protected void InternalPublish(params object[] arguments)
        {
            var strategies = new List<Action<object[]>>();
            lock (_subscriptions)
            {
                for (int i = 0; i < _subscriptions.Count; i++)
                {
                    var strategy = _subscriptions[i].GetExecutionStrategy();
                    if (strategy == null)
                    {
                        _subscriptions.RemoveAt(i--);
                    }
                    else
                    {
                        strategies.Add(strategy);
                    }
                }
            }

            // Called outside the lock, so a subscriber may subscribe or unsubscribe.
            foreach (var strategy in strategies)
            {
                strategy(arguments);
            }
        }

        /// <summary>
        /// Removes the subscription the token stands for; an unknown or null token does nothing.
        /// </summary>
        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(subscription => subscription.SubscriptionToken == token);
            }
        }
    }
}
