using System.Collections.Generic;
using System.Threading;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    
    /// <summary>
    /// Contains gatekeeper internals, mostly of use for testing purposes. Do not call from regular
    /// library consumer code.
    /// </summary>
    public static class GatekeeperInternals {
        
        /// <summary>
        /// For testing purposes. Replaces the static DefaultGatekeeper instance with a local one.
        /// </summary>
        public static IGatesLockedState TestInstance { get { return LocalTestInstance.Value; } set { LocalTestInstance.Value = value; } }

        /// <summary>
        /// For testing purposes. Replaces the static DefaultGatekeeper instance with a local one.
        /// </summary>
        public static IGatesLockedStateAsync TestAsyncInstance { get { return LocalTestAsyncInstance.Value; } set { LocalTestAsyncInstance.Value = value; } }
        
        /// <summary>
        /// Set only for the span of an overridable RunOptionally or GetResultOrDefault call, so
        /// lookups made inside that callback route through the overridable and see its one-time
        /// unlocks.
        /// </summary>
        internal static IGatekeeperOverridable OverridableInstance { get { return LocalOverridableInstance.Value; } set { LocalOverridableInstance.Value = value; } }
        internal static IGatekeeperOverridableAsync OverridableAsyncInstance { get { return LocalOverridableAsyncInstance.Value; } set { LocalOverridableAsyncInstance.Value = value; } }
        internal static readonly IGatekeeper DefaultInstance = new DefaultGatekeeper();
        /// <summary>
        /// Safe cast because DefaultGatekeeper implements both interfaces; the sync and async views
        /// share one handler set and one SetLockCalls stream.
        /// </summary>
        internal static readonly IGatekeeperAsync DefaultAsyncInstance = (IGatekeeperAsync)DefaultInstance;
        // Because it's better not to save gates in Preferences using an arbitrary string key
        internal static readonly HashSet<string> RegisteredGates = new HashSet<string>();
        
        /// <summary>
        /// AsyncLocal keeps a test state per async flow, so parallel tests and awaited
        /// continuations each see their own instance rather than one shared static.
        /// </summary>
        private static readonly AsyncLocal<IGatesLockedState> LocalTestInstance = new AsyncLocal<IGatesLockedState>();
        private static readonly AsyncLocal<IGatesLockedStateAsync> LocalTestAsyncInstance = new AsyncLocal<IGatesLockedStateAsync>();
        /// <summary>
        /// Values set inside an async method flow down into awaited callees but are not seen by the
        /// caller once it returns.
        /// </summary>
        private static readonly AsyncLocal<IGatekeeperOverridable> LocalOverridableInstance = new AsyncLocal<IGatekeeperOverridable>();
        private static readonly AsyncLocal<IGatekeeperOverridableAsync> LocalOverridableAsyncInstance = new AsyncLocal<IGatekeeperOverridableAsync>();
        
    }

}
