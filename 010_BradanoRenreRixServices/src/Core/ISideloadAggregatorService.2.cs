/*
 * Contract for posting files from a sideload source and listing files available to share.
 */
using System.Collections.Generic;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Core {
	public interface ISideloadAggregatorService {
		void Post(IList<IFile> files, SideloadSource source);
		List<IFile> GetAvailableShareFiles();
	}
}
