using System.Threading.Tasks;
using Bradano.Meps.XPlat.Sqlite;

namespace Bradano.RenreRix.Services.Catalog
{
	/// <summary>
	/// Provides the ability to create catalog indexes.
	/// </summary>
	internal interface ICatalogIndexManager
	{
		/// <summary>
		/// Creates the catalog indexes.
		/// </summary>
		Task CreateIndexesAsync(IWritableSqliteDb database);
	}
}
