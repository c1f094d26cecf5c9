/*
 * Builds executors that run a function only when the named gates allow it. CreatePassive uses the
 * given gates and the plain overridable view. CreateOverridable also registers a handler for each
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Services.Gatekeeper
{
	public static class ConditionalExecutor
	{
		public static IConditionalExecutor CreatePassive(
			IGatekeeperAsync gatekeeper,
			IEnumerable<string> gates)
		{
			return
				new GatekeeperExecutor(
					gates,
					gatekeeper,
					gatekeeper.AsOverridableAsync()
				);
		}

		public static IConditionalExecutor CreateOverridable(
			IGatekeeperAsync gatekeeper,
			IReadOnlyDictionary<string, Func<Task<bool>>> gateHandlers)
		{
			var gatekeeperOverridable = gatekeeper.AsOverridableAsync();
			foreach (var keyValue in gateHandlers)
			{
				// Each registration returns a new overridable value, so reassigning chains all
				// handlers. The dictionary keys become the checked gates.
				gatekeeperOverridable =
					gatekeeperOverridable.SuggestUnlockOnceAsync(
						keyValue.Key,
						keyValue.Value
					);
			}

			return
				new GatekeeperExecutor(
					gateHandlers.Keys,
					gatekeeper,
					gatekeeperOverridable
				);
		}

		sealed class GatekeeperExecutor : IConditionalExecutor
		{
			private readonly IEnumerable<string> _gates;
			private readonly IGatekeeperAsync _gatekeeper;
			private readonly IGatekeeperOverridableAsync _gatekeeperOverridable;

			public GatekeeperExecutor(
				IEnumerable<string> gates,
				IGatekeeperAsync gatekeeper,
				IGatekeeperOverridableAsync gatekeeperOverridable
			) {
				_gates = gates;
				_gatekeeper = gatekeeper;
				_gatekeeperOverridable = gatekeeperOverridable;
			}

			/// <summary>
			/// The gate check on _gatekeeper runs inside the overridable wrapper, so registered
			/// handlers act around the plain gate result.
			/// </summary>
			public Task<T> GetResultOrDefaultAsync<T>(
				Func<Task<T>> guardedFunction)
				=> _gatekeeperOverridable
					.GetResultOrDefaultAsync(() => _gatekeeper
						.GetResultOrDefaultAsync(guardedFunction, _gates)
					);
		}
	}
}
