// Stand-in for the Prism.Events event aggregator (Prism.Core), written from this app's callers.
using System;

namespace Prism.Events
{
    /// <summary>
    /// An event carrying one payload. Subscribers are held weakly unless
    /// keepSubscriberReferenceAlive is true.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Prism also offers Subscribe(action, threadOption); here a thread option can be given
        /// only together with keepSubscriberReferenceAlive.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action) =>
            Subscribe(action, ThreadOption.PublisherThread, false);

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive) =>
            Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

        public SubscriptionToken Subscribe(
            Action<TPayload> action,
            ThreadOption threadOption,
            bool keepSubscriberReferenceAlive,
            Predicate<TPayload> filter = null)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return InternalSubscribe(new Subscription(
                new DelegateReference(action, keepSubscriberReferenceAlive),
                filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
                threadOption,
                SynchronizationContext));
        }

        public void Publish(TPayload payload) => InternalPublish(payload);

        private sealed class Subscription : IEventSubscription
        {
            private readonly IDelegateReference _action;
            private readonly IDelegateReference _filter;
            private readonly ThreadOption _threadOption;
            private readonly System.Threading.SynchronizationContext _uiContext;

            public Subscription(
                IDelegateReference action,
                IDelegateReference filter,
                ThreadOption threadOption,
                System.Threading.SynchronizationContext uiContext)
            {
                _action = action;
                _filter = filter;
                _threadOption = threadOption;
                _uiContext = uiContext;
            }

            public SubscriptionToken SubscriptionToken { get; set; }

            /// <summary>
            /// Null once the subscriber (or its filter) has been collected.
            /// </summary>
            public Action<object[]> GetExecutionStrategy()
            {
                var action = (Action<TPayload>)_action.Target;
                var filter = (Predicate<TPayload>)_filter?.Target;
                if (action == null || (_filter != null && filter == null))
                {
                    return null;
                }

                return arguments =>
                {
                    var payload = (TPayload)arguments[0];
                    if (filter != null && !filter(payload))
                    {
                        return;
                    }

                    switch (_threadOption)
                    {
                        // With UIThread and no captured SynchronizationContext, this stub runs the
                        // action on the publisher thread; Prism instead throws
                        // InvalidOperationException when subscribing.
                        case ThreadOption.UIThread when _uiContext != null:
                            _uiContext.Post(_ => action(payload), null);
                            break;
                        case ThreadOption.BackgroundThread:
                            System.Threading.Tasks.Task.Run(() => action(payload));
                            break;
                        default:
                            action(payload);
                            break;
                    }
                };
            }
        }
    }
}
