/*
 * Contract for reacting to an installation, given the previous and current build revisions.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Core {

	public interface IAppInstallationService {
		Task OnAppInstalledAsync(long previousBuildRevision, long currentBuildRevision);
	}
}
