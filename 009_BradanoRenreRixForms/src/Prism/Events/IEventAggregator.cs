namespace Prism.Events
{
    /// <summary>
    /// Provides access to event classes within the application.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Gets an instance of an event object of the defined type.
        /// </summary>
        /// <typeparam name="TEventType">The type of event to get. This must inherit from <see cref="EventBase"/>.</typeparam>
        /// <returns>An instance of an event object of the specified type.</returns>
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
