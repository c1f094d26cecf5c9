using System;
using Java.IO;
using Java.Net;

namespace Bradano.Meps.XPlat.Http
{
    /// <summary>
    /// Contains information about an error encountered
    /// while downloading a resource via HTTP.
    /// </summary>
    public sealed class HttpRequestError : IHttpRequestError
    {
        /// <summary>
        /// Private so that instances come only from FromStatus, which leaves Exception null, or
        /// FromException, which leaves StatusCode null.
        /// </summary>
        private HttpRequestError(
            System.Net.HttpStatusCode? statusCode,
            Exception? exception)
        {
            StatusCode = statusCode;
            Exception = exception;
        }

        /// <summary>
        /// Gets the HTTP error code that was returned
        /// when an error occurred.
        /// </summary>
        public System.Net.HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// Gets the exception encountered while downloading
        /// the requested resource.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// Gets whether or not this error is
        /// likely to represent a lack of network
        /// connectivity.
        /// </summary>
        public bool? NotConnected => Exception is Exception exception ? LikelyRepresentsNoConnection(exception) : false;

        /// <summary>
        /// Creates a new instance of <see cref="IHttpRequestError"/>
        /// from an HTTP status code.
        /// </summary>
        /// <param name="statusCode">The HTTP status code of the error.</param>
        /// <returns>A new instance of <see cref="IHttpRequestError"/>
        /// using <paramref name="statusCode"/>.</returns>
        public static IHttpRequestError FromStatus(System.Net.HttpStatusCode statusCode) =>
            new HttpRequestError(statusCode, null);

        /// <summary>
        /// Creates a new instance of <see cref="IHttpRequestError"/>
        /// from an exception.
        /// </summary>
        /// <param name="exception">The exception of the error.</param>
        /// <returns>A new instance of <see cref="IHttpRequestError"/>
        /// using <paramref name="exception"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="exception"/> is <c>null</c>.
        /// </exception>
        public static IHttpRequestError FromException(Exception exception) =>
            new HttpRequestError(null, exception ?? throw new ArgumentNullException(nameof(exception)));

        /// <summary>
        /// Returns true for a likely connectivity failure and null when no rule matches; it never
        /// returns false itself.
        /// </summary>
        internal static bool? LikelyRepresentsNoConnection(
            Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // Check if an OperationCanceledException (such as a TaskCanceledException),
            // which most closely resembles a DNS timeout/no connection
            if (exception is OperationCanceledException ||
                exception.InnerException is OperationCanceledException)
                return true;

            // Only these three WebException statuses count; any other status falls through to the
            // Java exception checks.
            if (exception is System.Net.WebException webError)
            {
                // Check for common no-connection errors from .NET's WebClient equivalent
                if (webError.Status == System.Net.WebExceptionStatus.ConnectFailure ||
                    webError.Status == System.Net.WebExceptionStatus.ConnectionClosed ||
                    webError.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    return true;
            }

            // Checks the exception first and then one level of InnerException, since platform
            // handlers may wrap the Java socket error; deeper nesting is not searched.
            return IsJavaNoConnectionError(exception) ??
                   IsJavaNoConnectionError(exception.InnerException);
        }

        /// <summary>
        /// Yields true for the listed java.net types and null otherwise, so callers can chain it
        /// with the null-coalescing operator.
        /// </summary>
        internal static bool? IsJavaNoConnectionError(Exception? exception)
        {
            if (exception != null &&
                (exception is NoRouteToHostException ||
                 exception is PortUnreachableException ||
                 exception is SocketException ||
                 exception is UnknownHostException))
                return true;

            // Null rather than false, meaning "not recognised" instead of "definitely connected".
            return default;
        }
    }
}
