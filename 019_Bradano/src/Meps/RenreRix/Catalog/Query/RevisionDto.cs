/*
 * SQLite row of the Revision table: a numeric Level with its Created text.
 */
using SQLite;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
	[Table("Revision")]
	internal class RevisionDto
	{
		public int Level { get; set; }
		public string Created { get; set; }
	}
}
