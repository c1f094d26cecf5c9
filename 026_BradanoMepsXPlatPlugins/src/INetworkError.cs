using System;
using System.Net;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// Any of the three members may be null; a status code and an exception are set by separate
    /// constructors, not together.
    /// </summary>
    public interface INetworkError
    {
        /// <summary>
        /// Gets the HTTP status code of the response if available, otherwise <c>null</c>.
        /// </summary>
        HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// Gets the exception representing a failure to perform a request or null if the cause of failure was unknown.
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Indicates whether the current system was not connected to the internet when the error occurs, or null if connectivity could not be determined.
        /// </summary>
        bool? NotConnected { get; }
    }
}
