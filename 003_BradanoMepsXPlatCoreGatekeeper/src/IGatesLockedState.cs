/*
 * Minimal lock-state contracts shared by gatekeepers, overridable contexts and test replacements.
 */
using System;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    
    /// <summary>
    /// Gate lock state interface.
    /// </summary>
    public interface IGatesLockedState {
        /// <summary>
        /// The default gatekeeper pushes each SetLock call here; the overridable contexts never
        /// emit.
        /// </summary>
        IObservable<(string gate, bool locked)> SetLockCalls { get; }
        bool GetIsLocked(string gate);
        void SetLock(string gate, bool locked);
    }

    public interface IGatesLockedStateAsync {
        IObservable<(string gate, bool locked)> SetLockCalls { get; }
        Task<bool> GetIsLockedAsync(string gate);
        void SetLock(string gate, bool locked);
    }

}
