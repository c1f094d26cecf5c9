using System;

namespace Bradano.Meps.XPlat.Http
{
    /// <summary>
    /// Contains the result of a successful or unsuccessful
    /// HTTP request.
    /// </summary>
    /// <typeparam name="TPayload">The type of the payload
    /// returned.</typeparam>
    public interface IHttpRequestResult<TPayload>
    {
        /// <summary>
        /// Gets the exact resource URI that was requested while
        /// initiating the HTTP request.
        /// </summary>
        Uri OriginalRequestUri { get; }

        /// <summary>
        /// Gets the payload of the HTTP request, if successful.
        /// </summary>
        TPayload Payload { get; }

        /// <summary>
        /// Gets information about the error encountered while
        /// performing the HTTP request, if unsuccessful.
        /// </summary>
        IHttpRequestError? Error { get; }
    }
}
