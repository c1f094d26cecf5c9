using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Catalog;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// Applies catalog update packages.
	/// </summary>
	public interface ICatalogUpdatePackageApplicator
	{
		/// <summary>
		/// Asynchronously causes the indicated <see cref="CatalogUpdatePackage"/> to be staged, and subsequently committed.
		/// </summary>
		/// <returns>
		/// The <see cref="CatalogUpdateResult"/> resulting from an application of the update.
		/// </returns>
		Task<CatalogUpdateResult> ApplyUpdatePackageAsync(
			CatalogUpdatePackage updatePackage,
			CatalogType catalogType);
	}
}
