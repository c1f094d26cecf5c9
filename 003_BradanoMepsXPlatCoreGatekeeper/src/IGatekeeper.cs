using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {

    /// <summary>
    /// Sync gate checks backed by device preferences or by an installed test state.
    /// </summary>
    public interface IGatekeeper : IGatesLockedState {
        
        /// <summary>
        /// Allows one-usage temporary unlocking of a locked gate if the capability should have been
        /// available for the use case.
        /// </summary>
        IGatekeeperOverridable AsOverridable();

        /// <summary>
        /// Returns default(T), such as null or 0, as soon as any gate is locked, so a result equal
        /// to default(T) is ambiguous.
        /// </summary>
        T GetResultOrDefault<T>(Func<T> getter, IEnumerable<string> interveningGates);
        void RunOptionally(Action runnable, IEnumerable<string> interveningGates);
        IGatekeeper OnLockedGate(Action<string> handler);
        
    }

    /// <summary>
    /// Same as IGatekeeper, but lookups and locked handlers are awaited.
    /// </summary>
    public interface IGatekeeperAsync : IGatesLockedStateAsync {

        /// <summary>
        /// Allows one-usage temporary unlocking of a locked gate if the capability should have been
        /// available for the use case.
        /// </summary>
        IGatekeeperOverridableAsync AsOverridableAsync();

        Task<T> GetResultOrDefaultAsync<T>(Func<Task<T>> getter, IEnumerable<string> interveningGates);
        Task RunOptionallyAsync(Func<Task> runnable, IEnumerable<string> interveningGates);
        IGatekeeperAsync OnLockedGateAsync(Func<string, Task> handler);
        
    }
    
}
