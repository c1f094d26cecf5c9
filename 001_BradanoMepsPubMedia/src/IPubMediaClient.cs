/*
 * Exposes a query builder, the entry point for building media-link queries.
 */
using Bradano.Meps.PubMedia.Query;

namespace Bradano.Meps.PubMedia
{
	public interface IPubMediaClient
	{
		IQueryBuilder QueryBuilder { get; }
	}
}
