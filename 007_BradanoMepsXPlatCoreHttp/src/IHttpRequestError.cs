using System;
using System.Net;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Represents an error condition encountered while attempting to execute a HTTP request
    /// </summary>
    public interface IHttpRequestError
    {
        /// <summary>
        /// Contains the last status code encountered in execution, if execution terminated with a status code
        /// </summary>
        HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// Contains the exception that represents the execution error, if an error occurred that resulted in an exception
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// For an exception that represents an execution error, indicates whether that error represents the probable state of not being connected to the remote host at all
        /// </summary>
        bool? NotConnected { get; }
    }
}
