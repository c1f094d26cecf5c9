using System;

namespace Prism.Events
{
    /// <summary>
    /// Represents a reference to a <see cref="Delegate"/>.
    /// </summary>
    public interface IDelegateReference
    {
        /// <summary>
        /// Gets the target delegate.
        /// </summary>
        /// <value>The target.</value>
        Delegate Target { get; }
    }
}
