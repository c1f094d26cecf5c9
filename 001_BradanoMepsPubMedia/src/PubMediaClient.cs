using System;
using System.Net.Http;
using Bradano.Meps.PubMedia.Remote;

namespace Bradano.Meps.PubMedia
{
    /// <summary>
    /// Provides factory methods to create web communication objects
    /// </summary>
    public static class PubMediaClient
    {
        /// <summary>
        /// Creates a new IPubMediaClient that uses the
        /// specified instance of an HttpClient supplied
        /// in the call.
        /// </summary>
        /// <returns>The IPubMediaClient that uses the HttpClient.</returns>
        public static IPubMediaClient Create(HttpClient httpClient)
        {
            // Create a new PubMediaClientImpl
            return new PubMediaClientImpl(httpClient);
        }

        /// <summary>
        /// As above, with the scheme and host of the service asked from getDomain (e.g.
        /// "https://app.cdn.example").
        /// </summary>
        public static IPubMediaClient Create(HttpClient httpClient, Func<string> getDomain)
        {
            return new PubMediaClientImpl(httpClient, getDomain);
        }
    }
}
