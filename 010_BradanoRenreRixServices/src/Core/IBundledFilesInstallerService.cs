using System.Threading.Tasks;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Services.Core
{
	/// <summary>
	/// Handles copying over initial media resources out of the app package (or otherwise) into their own folder.
	/// </summary>
	public interface IBundledFilesInstallerService
	{
		/// <summary>
		/// Installs the MEPS unit asynchronously, and returns a newly loaded reference to the <see cref="IReadableSqliteDb"/>.
		/// </summary>
		Task<IReadableSqliteDb> InstallMepsUnitAsync();

		/// <summary>
		/// Asynchronously installs a bundled catalog indicated by the type specified.
		/// </summary>
		/// <param name="catalogType">The type of catalog to check for and install, if absent.</param>
		Task<ICatalog?> CheckInstallCatalogAsync(CatalogType catalogType);
	}
}
