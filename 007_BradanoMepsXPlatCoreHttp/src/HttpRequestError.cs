using System;
using System.Net;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Factories ensure that each error holds exactly one of a status code or an exception. The
    /// exception path rejects null so that NotConnected always has something to classify.
    /// </summary>
    public static class HttpRequestError
    {
        /// <summary>
        /// Creates an error from a HTTP status response
        /// </summary>
        public static IHttpRequestError FromStatus(HttpStatusCode statusCode) =>
            new HttpRequestErrorImpl(statusCode, default);

        /// <summary>
        /// Creates an error from an exception
        /// </summary>
        public static IHttpRequestError FromException(Exception exception) =>
            new HttpRequestErrorImpl(default, exception ?? throw new ArgumentNullException(nameof(exception)));
    }
}
