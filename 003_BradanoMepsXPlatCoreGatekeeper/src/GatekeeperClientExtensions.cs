/*
 * Registers gate names and hands the shared gatekeeper to IGatekeeperClient implementers; both
 * accessors return the same DefaultGatekeeper object.
 */
using System;
using System.Reactive.Linq;
using Xamarin.Essentials;
using static Bradano.Meps.XPlat.Core.Gatekeeper.GatekeeperInternals;

namespace Bradano.Meps.XPlat.Core.Gatekeeper {
    public static class GatekeeperClientExtensions {

        public static void RegisterGate(this IGatekeeperClient @this, string gate, bool defaultLockedState) {
            if(string.IsNullOrWhiteSpace(gate))
                throw new ArgumentException(nameof(gate) + " must not contain blank or empty gate name");
            lock(RegisteredGates) {
                if(!RegisteredGates.Add(gate))
                    throw new InvalidOperationException(gate + " gate has already been registered");
            }
            // Registration happens even under a test instance. Preferences is seeded only outside
            // tests and only when no value is stored yet, so a previously saved state outlives a
            // changed defaultLockedState.
            if(TestAsyncInstance == null && TestInstance == null && !Xamarin.Essentials.Preferences.ContainsKey(gate))
                Xamarin.Essentials.Preferences.Set(gate, defaultLockedState);
        }

        public static IGatekeeper Gatekeeper(this IGatekeeperClient @this) => DefaultInstance;

        public static IGatekeeperAsync GatekeeperAsync(this IGatekeeperClient @this) => DefaultAsyncInstance;

    }
}
