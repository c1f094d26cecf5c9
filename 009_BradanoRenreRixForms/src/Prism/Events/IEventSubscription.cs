using System;

namespace Prism.Events
{
    /// <summary>
    /// The contract between the <see cref="EventBase"/> class and its subscription objects.
    /// </summary>
    public interface IEventSubscription
    {
        /// <summary>
        /// Gets or sets the subscription token representing this subscription.
        /// </summary>
        /// <value>The subscription token.</value>
        SubscriptionToken SubscriptionToken { get; set; }

        /// <summary>
        /// Gets an Action that delegates to the actual subscriber
        /// </summary>
        /// <returns>Action delegating to the actual subscriber</returns>
        Action<object[]> GetExecutionStrategy();
    }
}
