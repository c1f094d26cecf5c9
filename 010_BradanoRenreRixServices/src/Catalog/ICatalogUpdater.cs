using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.Meps.XPlat.Plugins;
using INetworkRequestResult = Bradano.Meps.XPlat.Plugins.INetworkRequestResult;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// Aids in the process of preparing catalog update data to be applied.
	/// </summary>
	public interface ICatalogUpdatePackageBuilder
	{
		/// <summary>
		/// Asynchronously attempts to retrieve the update package for the catalog specified.
		/// </summary>
		/// <param name="catalogType">The type of catalog for which to retrieve the update package.</param>
		/// <param name="forceKeyframe">If <see langword="true"/>, the update package will be forced to be a "Keyframe"; otherwise, catalog update service will determine what type of catalog is needed.</param>
		Task<INetworkRequestResult<CatalogUpdatePackage>> TryGetUpdatePackageAsync(
			CatalogType catalogType,
			bool forceKeyframe = false);
	}

	/// <summary>
	/// Checks for and applies catalog updates.
	/// </summary>
	public interface ICatalogUpdater
	{
		/// <summary>
		/// Gets an observable of the update results, paired with the type of catalog they belong to.
		/// </summary>
		IObservable<KeyValuePair<CatalogUpdateResult, CatalogType>> CatalogUpdateResults { get; }

		/// <summary>
		/// Attempts to update the indicated catalog (of type <see cref="CatalogType"/>) and blocks until completed.
		/// </summary>
		Task<INetworkRequestResult> CheckForUpdateAsync(CatalogType catalogType);
	}
}
