namespace Prism.Events
{
    /// <summary>
    /// Specifies on which thread <see cref="EventBase"/> subscriber will be called when <see cref="EventBase.Publish"/> is called.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>
        /// The subscriber will be called on the same thread that invoked <see cref="EventBase.Publish"/>.
        /// </summary>
        PublisherThread,

        /// <summary>
        /// The subscriber will be called on the UI thread.
        /// </summary>
        UIThread,

        /// <summary>
        /// The subscriber will be called on a background thread.
        /// </summary>
        BackgroundThread,
    }
}
