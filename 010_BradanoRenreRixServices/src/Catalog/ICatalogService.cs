using System;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Services.Core;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Plugins;
using INetworkRequestResult = Bradano.Meps.XPlat.Plugins.INetworkRequestResult;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// Provides access to the PRILARIX Library catalog and it's contents.
	/// </summary>
	public interface ICatalogService
	{
		/// <summary>
		/// Gets an observable that is triggered when a new catalog becomes "current."
		/// </summary>
		IObservable<bool> CatalogUpdated { get; }

		/// <summary>
		/// The catalog type this service currently treats as current.
		/// </summary>
		CatalogType CurrentCatalogType { get; }

		/// <summary>
		/// Gets an instance of the currently indicated <see cref="ICatalog"/>.
		/// </summary>
		/// <remarks>
		/// This method causes the requested catalog to be installed, if not already (it will block until this is done).
		/// </remarks>
		Task<ICatalog> GetCatalogAsync();

		/// <summary>
		/// Gets the catalog of the given type rather than the currently indicated one.
		/// </summary>
		Task<ICatalog> GetCatalogAsync(CatalogType catalogType);

		/// <summary>
		/// Attempts to update the indicated catalog (of type <see cref="CatalogType"/>) and blocks until completed.
		/// </summary>
		/// <param name="catalogType">the type of catalog to update.</param>
		Task<INetworkRequestResult> TryUpdateCatalogAsync(CatalogType catalogType);
		/// <summary>
		/// Overload without a catalog type; it returns the same network request result shape as the
		/// typed overload.
		/// </summary>
		Task<INetworkRequestResult> TryUpdateCatalogAsync();

		/// <summary>
		/// Returns whether the switch to the given catalog type succeeded.
		/// </summary>
		Task<bool> TrySwitchCatalogAsync(CatalogType type);
	}
}
