// Stand-in for the Prism.Events event aggregator (Prism.Core), written from this app's callers.
using System;
using System.Reflection;

namespace Prism.Events
{
    /// <summary>
    /// Holds a delegate strongly, or only its target weakly so the subscriber can be collected.
    /// Delegates to static methods have no target and are always held.
    /// </summary>
    internal sealed class DelegateReference : IDelegateReference
    {
        private readonly Delegate _delegate;
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly Type _delegateType;

        public DelegateReference(Delegate @delegate, bool keepReferenceAlive)
        {
            if (keepReferenceAlive || @delegate.Target == null)
            {
                _delegate = @delegate;
            }
            else
            {
                _target = new WeakReference(@delegate.Target);
                _method = @delegate.Method;
                _delegateType = @delegate.GetType();
            }
        }

        public Delegate Target
        {
            get
            {
                if (_delegate != null)
                {
                    return _delegate;
                }

                var target = _target.Target;
                return target == null ? null : _method.CreateDelegate(_delegateType, target);
            }
        }
    }
}
