/*
 * Media kinds a query can request; results are grouped by these values.
 */
namespace Bradano.Meps.PubMedia.Query
{
	public enum FileFormat
	{
		Video,
		Audio,
		Jwpub
	}
}
