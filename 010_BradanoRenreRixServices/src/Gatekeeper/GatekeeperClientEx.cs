/*
 * Chooses the gates for a network action. On cellular these are the offline gate plus the download
 * or stream cellular gate; otherwise only the offline gate.
 */
using Bradano.RenreRix.Services.Connectivity;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials.Interfaces;

namespace Bradano.RenreRix.Services.Gatekeeper
{
	public static class GatekeeperClientEx
	{
		public static string[] GetRelevantGates(
			this IGatekeeperClient _,
			NetworkAction networkAction,
			IConnectivity connectivity
		)
			=> connectivity.UsingCellular()
				? new[] { "offline_mode_gate_locked", networkAction == NetworkAction.Download ? "download_over_cellular_gate_locked" : "stream_over_cellular_gate_locked" }
				: new[] { "offline_mode_gate_locked" };
	}
}
