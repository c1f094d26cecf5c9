// Stand-in for the Prism.Events event aggregator (Prism.Core), written from this app's callers.
using System;

namespace Prism.Events
{
    /// <summary>
    /// Identifies one subscription; disposing it unsubscribes.
    /// </summary>
    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> _unsubscribe;

        internal SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe?.Invoke(this);
            _unsubscribe = null;
        }
    }
}
