using System;

namespace Prism.Events
{
    /// <summary>
    /// Metadata about an event subscription.
    /// </summary>
    public interface IEventSubscription
    {
        /// <summary>
        /// A token that can be used to unsubscribe from the event.
        /// </summary>
        SubscriptionToken SubscriptionToken { get; set; }

        /// <summary>
        /// Returns a particular action to perform bases on a given set of arguments.
        /// </summary>
        /// <returns>The corresponding action.</returns>
        Action<object[]> GetExecutionStrategy();
    }
}
