/*
 * Signals, with a fixed explanatory message, that a member was run from a reference assembly
 * rather than a platform implementation.
 */
using System;

namespace Bradano.Meps.XPlat.Media {
	public class NotImplementedInReferenceAssemblyException : Exception {
		public NotImplementedInReferenceAssemblyException()
			: base("Exception that occurs when executed from a reference assembly. This usually means that the NuGet was not installed into the app project.") {
		}
	}
}
