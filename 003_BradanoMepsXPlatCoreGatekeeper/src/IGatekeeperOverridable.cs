/*
 * Contracts for overridable gate contexts, whose lookups can treat selected locked gates as
 * unlocked while a wrapped callback runs.
 */
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    
    public interface IGatekeeperOverridable : IGatesLockedState {

        IGatekeeperOverridable UnlockOnce(string gate);
        T GetResultOrDefault<T>(Func<T> getter);
        void RunOptionally(Action runnable);
        IGatekeeperOverridable OnLockedGate(Action<string> handler);

    }

    public interface IGatekeeperOverridableAsync : IGatesLockedStateAsync {

        IGatekeeperOverridableAsync UnlockOnceAsync(string gate);
        /// <summary>
        /// In the shown implementation a decision of true unlocks the gate, and only one decision
        /// is accepted per gate.
        /// </summary>
        IGatekeeperOverridableAsync SuggestUnlockOnceAsync(string gate, Func<Task<bool>> userDecision);
        Task<T> GetResultOrDefaultAsync<T>(Func<Task<T>> getter);
        Task RunOptionallyAsync(Func<Task> runnable);
        IGatekeeperOverridableAsync OnLockedGateAsync(Func<string, Task> handler);

    }
    
}
