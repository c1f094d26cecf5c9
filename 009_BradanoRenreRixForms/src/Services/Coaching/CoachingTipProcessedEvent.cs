/*
 * Prism event that carries the trigger of a processed tip; CurrentSubscriptions exposes the
 * protected subscription list inside the assembly.
 */
using Prism.Events;
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public class CoachingTipProcessedEvent<
        TCoachingTipTrigger
    > : PubSubEvent<
        TCoachingTipTrigger
    >
    {
        internal ICollection<IEventSubscription> CurrentSubscriptions => Subscriptions;
    }
}
