using System;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Represents the result of executing a HTTP request, either successful due to a payload response or unsuccessful due to an execution error
    /// </summary>
    /// <typeparam name="TPayload">Represents the type of payload that is returned in a successful request response</typeparam>
    public interface IHttpRequestResult<TPayload>
    {
        /// <summary>
        /// Represents the initial request URI passed to the HTTP client to initiate execution
        /// </summary>
        Uri OriginalRequestUri { get; }

        /// <summary>
        /// The HTTP response that represents a successful request result
        /// </summary>
        TPayload Payload { get; }

        /// <summary>
        /// The execution error that represents an unsuccessful request result
        /// </summary>
        IHttpRequestError Error { get; }
    }
}
