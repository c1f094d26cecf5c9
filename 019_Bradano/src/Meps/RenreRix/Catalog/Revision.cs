/*
 * Sealed init-only record pairing a revision level with a creation time that keeps its UTC offset.
 */
using System;

namespace Bradano.Meps.RenreRix.Catalog {
	sealed record Revision {
		public int Level { get; init; }
		public DateTimeOffset Created { get; init; }
	}
}
