/*
 * Builds a network error from either a status code or an exception, or from neither via Unknown.
 * It derives NotConnected from the exception type alone.
 */
using System;
using System.Net;
using System.Net.Http;
using Java.Net;

namespace Bradano.Meps.XPlat.Plugins
{
    internal sealed class NetworkError : INetworkError
    {
        public NetworkError(HttpStatusCode statusCode) => StatusCode = statusCode;

        public NetworkError(Exception exception) => Exception = exception;

        private NetworkError() { }

        public static NetworkError Unknown => new NetworkError();

        public HttpStatusCode? StatusCode { get; }

        public Exception Exception { get; }

        /// <summary>
        /// Computed from Exception each time. Errors built from a status code, or Unknown, have no
        /// exception and report null.
        /// </summary>
        public bool? NotConnected => LikelyRepresentsNoConnection(Exception);

        /// <summary>
        /// Returns only true or null, never false. Cancellation, connect or name-resolution web
        /// failures, socket errors and Java host or port exceptions count as no connection, and
        /// anything else is unknown.
        /// </summary>
        internal static bool? LikelyRepresentsNoConnection(Exception exception)
        {
            switch (exception)
            {
                case null:
                    return null;
                case OperationCanceledException _:
                case WebException webException when webException.Status == WebExceptionStatus.ConnectFailure || webException.Status == WebExceptionStatus.NameResolutionFailure:
                case NoRouteToHostException _:
                case PortUnreachableException _:
                case SocketException _:
                case UnknownHostException _:
                    return true;
                default:
                    return null;
            }
        }
    }
}
