/*
 * Immutable description of an alternate server: the URI domain, an optional Host header and an
 * optional path prefix.
 */
namespace Bradano.RenreRix.Services.Endpoints
{
    public sealed class Endpoint
	{
		public Endpoint(string domain, string host, string pathPrefix)
		{
			Domain = domain;
			Host = host;
			PathPrefix = pathPrefix;
		}

		public string Domain { get; }

		public string Host { get; }

		public string PathPrefix { get; }
	}
}
