/*
 * Provides a temporary context in which chosen locked gates read as unlocked. GetResultOrDefault
 * and RunOptionally place the context in an AsyncLocal, so any calls the callback makes to the
 * default gatekeeper route their lookups here, and the context is cleared afterwards. Lookups read
 * the test instance or Preferences directly, and writes are refused.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using Xamarin.Essentials;
using static Bradano.Meps.XPlat.Core.Gatekeeper.GatekeeperInternals;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    
    internal class GatekeeperOverridable : IGatekeeperOverridable {

        public IObservable<(string gate, bool locked)> SetLockCalls => Observable.Never<(string gate, bool locked)>();

        public bool GetIsLocked(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));

            var testInstance = TestInstance;
            bool gateLocked;
            if(testInstance != null)
                gateLocked = testInstance.GetIsLocked(gate);
            else {
                lock(RegisteredGates) {
                    if(!RegisteredGates.Contains(gate))
                        throw new ArgumentException(gate + " gate was not registered at start-up");
                }
                gateLocked = Preferences.Get(gate, false);
            }
            // An unlocked gate returns false without firing handlers; a locked gate stays locked
            // unless UnlockOnce named it.
            if(!gateLocked)
                return false;
            
            gateLocked = !_overriddenGates.Contains(gate);
            if(gateLocked)
                foreach(var onLockedHandler in _onLockedHandlers)
                    onLockedHandler(gate);
            
            return gateLocked;
        }

        public void SetLock(string gate, bool locked) => throw new InvalidOperationException("Setting a gate lock is not allowed in IGatekeeperOverridable");

        public IGatekeeperOverridable UnlockOnce(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            
            // Nothing removes the gate afterwards, so it stays overridden for every check made in
            // this context; adding it twice changes nothing.
            _overriddenGates.Add(gate);
            return this;
        }
        
        public T GetResultOrDefault<T>(Func<T> getter) {
            if(getter == null)
                throw new ArgumentNullException(nameof(getter));

            // Example: AsOverridable().UnlockOnce("x").GetResultOrDefault(() =>
            // gatekeeper.GetResultOrDefault(f, new[] { "x" })) with "x" stored as locked. The
            // inner lookup reaches this context, finds "x" overridden, returns false, and f runs.
            // The finally sets the slot to null rather than to any earlier value.
            OverridableInstance = this;
            try {
                return getter();
            } finally {
                OverridableInstance = null;
            }
        }

        public void RunOptionally(Action runnable) {
            if(runnable == null)
                throw new ArgumentNullException(nameof(runnable));

            OverridableInstance = this;
            try {
                runnable();
            } finally {
                OverridableInstance = null;
            }
        }

        public IGatekeeperOverridable OnLockedGate(Action<string> handler) {
            if(handler == null) throw new ArgumentNullException(nameof(handler));

            _onLockedHandlers.Add(handler);
            return this;
        }

        private readonly ConcurrentBag<Action<string>> _onLockedHandlers = new ConcurrentBag<Action<string>>();
        private readonly ConcurrentBag<string> _overriddenGates = new ConcurrentBag<string>();

    }

}
