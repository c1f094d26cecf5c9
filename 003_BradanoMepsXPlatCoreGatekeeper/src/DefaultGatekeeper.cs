/*
 * Answers whether named gates are locked, and runs or skips work based on that, in both sync and
 * async forms. Each lookup first asks an active overridable context from GatekeeperInternals, then
 * a test instance, and otherwise reads Preferences for a gate that must already be registered. A
 * locked result fires the handlers added through OnLockedGate or OnLockedGateAsync, and the
 * conditional runners stop at the first locked gate. SetLock writes to the test instances or to
 * Preferences, then publishes the call on SetLockCalls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static Bradano.Meps.XPlat.Core.Gatekeeper.GatekeeperInternals;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    
    /// <summary>
    /// One shared object sits in GatekeeperInternals.DefaultInstance under both interfaces, so
    /// handlers added through either interface gather on that single instance.
    /// </summary>
    internal class DefaultGatekeeper : IGatekeeper, IGatekeeperAsync {
        

        /// <summary>
        /// Emits every SetLock call after its write, including calls routed to test instances;
        /// subscribers run synchronously inside SetLock.
        /// </summary>
        public IObservable<(string gate, bool locked)> SetLockCalls => _setLockOps.AsObservable();

        /// <summary>
        /// Returns a fresh context on each call; it affects lookups only while its own
        /// GetResultOrDefault or RunOptionally is running.
        /// </summary>
        public IGatekeeperOverridable AsOverridable() {
            return new GatekeeperOverridable();
        }

        public IGatekeeperOverridableAsync AsOverridableAsync() {
            return new GatekeeperOverridableAsync();
        }

        public bool GetIsLocked(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            
            // An active overridable context wins over a test instance, and both win over
            // Preferences. When the overridable answers locked it has already fired its own
            // handlers, and this method then fires its own as well.
            var overridable = OverridableInstance;
            var testInstance = TestInstance;
            bool gateLocked;
            if(overridable != null)
                gateLocked = overridable.GetIsLocked(gate);
            else if(testInstance != null)
                gateLocked = testInstance.GetIsLocked(gate);
            else {
                lock(RegisteredGates) {
                    if(!RegisteredGates.Contains(gate))
                        throw new ArgumentException(gate + " gate was not registered at start-up");
                }
                // A registered gate with no stored value reads as unlocked.
                gateLocked = Preferences.Get(gate, false);
            }

            // Handlers run in the bag's unspecified order; an exception from one skips the rest
            // and propagates to the caller.
            if(gateLocked)
                foreach(var onLockedHandler in _syncOnLockedHandlers)
                    onLockedHandler(gate);
            
            return gateLocked;
        }

        public async Task<bool> GetIsLockedAsync(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            
            var overridable = OverridableAsyncInstance;
            var testInstance = TestAsyncInstance;
            bool gateLocked;
            if(overridable != null)
                gateLocked = await overridable.GetIsLockedAsync(gate).ConfigureAwait(false);
            else if(testInstance != null)
                gateLocked = await testInstance.GetIsLockedAsync(gate).ConfigureAwait(false);
            else {
                lock(RegisteredGates) {
                    if(!RegisteredGates.Contains(gate))
                        throw new ArgumentException(gate + " gate was not registered at start-up");
                }
                gateLocked = Preferences.Get(gate, false);
            }
            
            // All async handlers are started and awaited together; if any fails, the exception
            // surfaces here once all have finished.
            if(gateLocked)
                await Task.WhenAll(_asyncOnLockedHandlers.Select(f => f(gate))).ConfigureAwait(false);
            
            return gateLocked;
        }

        public T GetResultOrDefault<T>(Func<T> getter, IEnumerable<string> interveningGates) {
            if(getter == null)
                throw new ArgumentNullException(nameof(getter));
            if(interveningGates == null)
                throw new ArgumentNullException(nameof(interveningGates));

            // Gates are checked in order and the first locked one ends the loop, so only its
            // handlers fire. For gates ["a","b"] with "a" locked, "b" is never read and default(T)
            // comes back, such as null for a reference type or 0 for int. An empty sequence runs
            // the getter directly.
            foreach(var gate in interveningGates) {
                var gateLocked = this.GetIsLocked(gate);
                if(gateLocked)
                    return default(T);
            }

            return getter();
        }

        public async Task<T> GetResultOrDefaultAsync<T>(Func<Task<T>> getter, IEnumerable<string> interveningGates) {
            if(getter == null)
                throw new ArgumentNullException(nameof(getter));
            if(interveningGates == null)
                throw new ArgumentNullException(nameof(interveningGates));

            foreach(var gate in interveningGates) {
                var gateLocked = await GetIsLockedAsync(gate).ConfigureAwait(false);
                if(gateLocked)
                    return default(T);
            }

            return await getter().ConfigureAwait(false);
        }

        /// <summary>
        /// Handlers stay on this shared instance; nothing in this class removes them.
        /// </summary>
        public IGatekeeper OnLockedGate(Action<string> handler) {
            if(handler == null) throw new ArgumentNullException(nameof(handler));
            
            _syncOnLockedHandlers.Add(handler);
            return this;
        }

        public IGatekeeperAsync OnLockedGateAsync(Func<string, Task> handler) {
            if(handler == null) throw new ArgumentNullException(nameof(handler));
            
            _asyncOnLockedHandlers.Add(handler);
            return this;
        }

        public void RunOptionally(Action runnable, IEnumerable<string> interveningGates) {
            if(runnable == null)
                throw new ArgumentNullException(nameof(runnable));
            if(interveningGates == null)
                throw new ArgumentNullException(nameof(interveningGates));
            
            foreach(var gate in interveningGates) {
                var gateLocked = this.GetIsLocked(gate);
                if(gateLocked)
                    return;
            }

            runnable();
        }

        public async Task RunOptionallyAsync(Func<Task> runnable, IEnumerable<string> interveningGates) {
            if(runnable == null)
                throw new ArgumentNullException(nameof(runnable));
            if(interveningGates == null)
                throw new ArgumentNullException(nameof(interveningGates));
            
            foreach(var gate in interveningGates) {
                var gateLocked = await GetIsLockedAsync(gate).ConfigureAwait(false);
                if(gateLocked)
                    return;
            }

            await runnable().ConfigureAwait(false);
        }

        public void SetLock(string gate, bool locked) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            
            // While any test instance is present, the write goes only to the test instances, and
            // both Preferences and the registration check are skipped. An active overridable
            // context is not consulted here.
            if(TestInstance != null || TestAsyncInstance != null) {
                TestInstance?.SetLock(gate, locked);
                TestAsyncInstance?.SetLock(gate, locked);
            } else {
                lock(RegisteredGates) {
                    if(!RegisteredGates.Contains(gate))
                        throw new ArgumentException(gate + " gate was not registered at start-up");
                }
                Preferences.Set(gate, locked);
            }

            // Published in both branches after the write; a failed registration check throws
            // before anything is emitted.
            _setLockOps.OnNext((gate, locked));
        }

        private readonly ConcurrentBag<Action<string>> _syncOnLockedHandlers = new ConcurrentBag<Action<string>>();
        private readonly ConcurrentBag<Func<string, Task>> _asyncOnLockedHandlers = new ConcurrentBag<Func<string, Task>>();
        private readonly Subject<(string gate, bool locked)> _setLockOps = new Subject<(string gate, bool locked)>();

    }

}
