using System.Collections.Generic;
using Prism.Events;

namespace Bradano.RenreRix.App.Services.Coaching
{
    /// <summary>
    /// An event that published after a coaching tip is presented and user
    /// interaction is completed
    /// </summary>
    public class CoachingTipProcessedEvent<TCoachingTipTrigger> : PubSubEvent<TCoachingTipTrigger>
    {
        /// <summary>
        /// Exposes the subscriptions of the Prism base class internally, so the listeners on this
        /// event can be inspected.
        /// </summary>
        internal ICollection<IEventSubscription> CurrentSubscriptions => this.Subscriptions;
    }
}
