/*
 * Async counterpart of the overridable context, with added per-gate user decisions.
 * GetResultOrDefaultAsync and RunOptionallyAsync put this object in an AsyncLocal before awaiting
 * the callback, so the callback's awaited calls to the default async gatekeeper resolve locks
 * here. A stored lock is lifted if UnlockOnceAsync named the gate or its suggested decision
 * resolves to true; otherwise the async locked handlers run.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Xamarin.Essentials;
using static Bradano.Meps.XPlat.Core.Gatekeeper.GatekeeperInternals;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {

    internal class GatekeeperOverridableAsync : IGatekeeperOverridableAsync {
        
        /// <summary>
        /// Never emits, because SetLock on this context always throws.
        /// </summary>
        public IObservable<(string gate, bool locked)> SetLockCalls =>  Observable.Never<(string gate, bool locked)>();

        public async Task<bool> GetIsLockedAsync(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));

            var gateLocked = false;
            var testInstance = TestAsyncInstance;
            if(testInstance == null) {
                lock(RegisteredGates) {
                    if(!RegisteredGates.Contains(gate))
                        throw new ArgumentException(gate + " gate was not registered at start-up");
                }
                gateLocked = Preferences.Get(gate, false);
            } else
                gateLocked = await testInstance.GetIsLockedAsync(gate).ConfigureAwait(false);
            
            if(!gateLocked)
                return false;
            
            gateLocked = !_overriddenGates.Contains(gate);
            // The non-short-circuit & always does the lookup, but the decision is awaited only
            // when the gate is still locked and a decision was suggested. A decision of true
            // unlocks the gate: locked, not overridden and decision true gives false, and no
            // handlers run.
            if(gateLocked & _overrideDecisions.TryGetValue(gate, out var overrideDecisionLazy))
                gateLocked = !await overrideDecisionLazy.ConfigureAwait(false);
            
            if(gateLocked)
                await Task.WhenAll(_onLockedHandlers.Select(f => f(gate))).ConfigureAwait(false);
            
            return gateLocked;
        }

        public void SetLock(string gate, bool locked) => throw new InvalidOperationException("Setting a gate lock is not allowed in IGatekeeperOverridable");

        public IGatekeeperOverridableAsync SuggestUnlockOnceAsync(string gate, Func<Task<bool>> userDecision) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            if(userDecision == null)
                throw new ArgumentNullException(nameof(userDecision));
            
            // AsyncLazy runs userDecision at most once, on the first locked lookup of this gate,
            // and later lookups in the same context reuse its answer. TryAdd fails on a second
            // suggestion for the same gate.
            if(!_overrideDecisions.TryAdd(gate, new AsyncLazy<bool>(async () => await userDecision())))
                throw new InvalidOperationException("Each gate can have only one user decision per context");
            return this;
        }

        public IGatekeeperOverridableAsync UnlockOnceAsync(string gate) {
            if(string.IsNullOrEmpty(gate))
                throw new ArgumentException(nameof(gate));
            
            _overriddenGates.Add(gate);
            return this;
        }
        
        public async Task<T> GetResultOrDefaultAsync<T>(Func<Task<T>> getter) {
            if(getter == null)
                throw new ArgumentNullException(nameof(getter));

            // Set before the await, so the getter's awaited continuations see this context; the
            // finally clears it even if the getter throws.
            OverridableAsyncInstance = this;
            try {
                return await getter().ConfigureAwait(false);
            } finally {
                OverridableAsyncInstance = null;
            }
        }

        public async Task RunOptionallyAsync(Func<Task> runnable) {
            if(runnable == null)
                throw new ArgumentNullException(nameof(runnable));

            OverridableAsyncInstance = this;
            try {
                await runnable().ConfigureAwait(false);
            } finally {
                OverridableAsyncInstance = null;
            }
        }

        public IGatekeeperOverridableAsync OnLockedGateAsync(Func<string, Task> handler) {
            if(handler == null) throw new ArgumentNullException(nameof(handler));
            
            _onLockedHandlers.Add(handler);
            return this;
        }

        private readonly ConcurrentBag<Func<string, Task>> _onLockedHandlers = new ConcurrentBag<Func<string, Task>>();
        private readonly ConcurrentBag<string> _overriddenGates = new ConcurrentBag<string>();
        private readonly ConcurrentDictionary<string, AsyncLazy<bool>> _overrideDecisions = new ConcurrentDictionary<string, AsyncLazy<bool>>();

    }

}
