/*
 * Prism event that carries a coaching tip to the coordinator's filtered subscribers;
 * CurrentSubscriptions exposes subscriptions internally.
 */
using Prism.Events;
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public class CoachingTipTriggeredEvent<T> : PubSubEvent<
        ICoachingTip<T>
    > where T : class
    {
        internal ICollection<IEventSubscription> CurrentSubscriptions => Subscriptions;
    }
}
