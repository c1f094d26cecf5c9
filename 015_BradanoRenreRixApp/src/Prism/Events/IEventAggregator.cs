namespace Prism.Events
{
    /// <summary>
    /// Registers the existince of an <see cref="EventBase"/>
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Gets an instance of an event object of the specified type.
        /// </summary>
        /// <typeparam name="TEventType">The type of event to get. This must inherit from <see cref="EventBase"/>.</typeparam>
        /// <returns>An instance of an event object of <paramref name="TEventType"/>.</returns>
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
