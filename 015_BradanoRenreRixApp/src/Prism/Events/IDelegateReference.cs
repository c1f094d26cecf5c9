using System;

namespace Prism.Events
{    
    /// <summary>
    /// Stores a reference to the subscriber
    /// </summary>
    public interface IDelegateReference
    {
        /// <summary>
        /// Retrieves the target of the referenced delegate.
        /// </summary>
        Delegate Target { get; }
    }
}
