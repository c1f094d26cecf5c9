using System;
using System.Net;

namespace Bradano.Meps.XPlat.Http
{
    /// <summary>
    /// Contains information about an error encountered
    /// while downloading a resource via HTTP.
    /// </summary>
    public interface IHttpRequestError
    {
        /// <summary>
        /// Gets the HTTP error code that was returned
        /// when an error occurred.
        /// </summary>
        HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// Gets the exception encountered while downloading
        /// the requested resource.
        /// </summary>
        Exception? Exception { get; }

        /// <summary>
        /// Gets whether or not this error is
        /// likely to represent a lack of network
        /// connectivity.
        /// </summary>
        bool? NotConnected { get; }
    }
}
