/*
 * Checks the gatekeeper client extensions on a gate registered just for this test. The class
 * implements IGatekeeperClient so that this.Gatekeeper() and this.RegisterGate can be called on
 * it. A gate's lock state is kept in Xamarin.Essentials Preferences under the gate's name, so the
 * finally block removes that key.
 */
using System;
using System.Collections.Generic;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Xamarin.Essentials;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class GatekeeperTests : IGatekeeperClient
    {
        [Fact]
        public void RegisteredGateLocksAndUnlocks()
        {
            // Registration is once per process, so the test takes a gate of its own rather than the app's.
            var gate = "test_" + Guid.NewGuid().ToString("N") + "_gate_locked";
            var gatekeeper = this.Gatekeeper();
            // Asking about a gate that was never registered throws ArgumentException.
            Assert.Throws<ArgumentException>(() => gatekeeper.GetIsLocked(gate));
            try
            {
                this.RegisterGate(gate, true);
                // Registering the same name twice throws, even with a different default.
                Assert.Throws<InvalidOperationException>(() => this.RegisterGate(gate, false));
                var calls = new List<(string, bool)>();
                // Records each SetLock call; the final assert shows that UnlockOnce adds nothing
                // to this list.
                using var _ = gatekeeper.SetLockCalls.Subscribe(calls.Add);

                var ran = false;
                Assert.True(gatekeeper.GetIsLocked(gate));
                gatekeeper.RunOptionally(() => ran = true, new[] { gate });
                Assert.False(ran);
                // Unlocked once, inside the overridable's callback only.
                gatekeeper.AsOverridable().UnlockOnce(gate).RunOptionally(() => ran = gatekeeper.GetResultOrDefault(() => true, new[] { gate }));
                Assert.True(ran);
                // UnlockOnce unlocks only inside its own callback, so the gate is locked again
                // afterwards.
                Assert.True(gatekeeper.GetIsLocked(gate));

                gatekeeper.SetLock(gate, false);
                Assert.False(gatekeeper.GetIsLocked(gate));
                // With the gate open, GetResultOrDefault runs the function instead of returning
                // the default.
                Assert.Equal(7, gatekeeper.GetResultOrDefault(() => 7, new[] { gate }));
                // The lock is stored in Preferences, so reading it with a default of true returns
                // the stored false.
                Assert.False(Preferences.Get(gate, true));
                Assert.Equal(new[] { (gate, false) }, calls);
            }
            finally
            {
                Preferences.Remove(gate);
            }
        }
    }
}
