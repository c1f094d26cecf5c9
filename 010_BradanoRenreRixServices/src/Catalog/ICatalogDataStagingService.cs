using System.IO.Compression;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Bradano.RenreRix.Core.IO;
using Bradano.Meps.XPlat.Plugins;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// A stateful service for fetching and processing RENVINIA catalog data into staging.
	/// </summary>
	public interface ICatalogDataStagingService
	{
		/// <summary>
		/// Stages catalog data asynchronously.
		/// </summary>
		/// <param name="pendingFolder">An optional pending folder for the service to stage data into; if omitted, generates and uses a temporary pending folder.</param>
		Task<INetworkRequestResult> StageCatalogDataAsync(IFolder? pendingFolder = null);
	}
}
