namespace Prism.Events
{
    /// <summary>
    /// Threading options used when subscribing to an event.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>
        /// Specifies that the method call should be processed in the thread executing the Publish method.
        /// </summary>
        PublisherThread,

        /// <summary>
        /// Specifies that the thread handling the FrameworkElement.Dispatcher should be used to display the subscriber methods.
        /// </summary>
        UIThread,

        /// <summary>
        /// Specifies that the method call should be processed in a pooled (non-UI) thread, even if the publisher is in the UI thread.
        /// </summary>
        BackgroundThread
    }
}
