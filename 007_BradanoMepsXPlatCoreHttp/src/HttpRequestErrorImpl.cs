/*
 * Holds either an HTTP status code or an exception describing a failed request, and judges whether
 * an exception points to having no connection at all. The heuristic is shared with
 * RecoverableErrorRetryHandler, which uses it to decide whether to retry.
 */
using System;
using System.Net;
using Java.Net;

namespace Bradano.Meps.XPlat.Core.Http
{
    internal sealed class HttpRequestErrorImpl: IHttpRequestError
    {
        /// <summary>
        /// Returns true for known connection failures and null when it cannot tell. It never
        /// returns false.
        /// </summary>
        internal static bool? LikelyRepresentsNoConnection(Exception exception)
        {
            // Recognises Java.Net socket and host exceptions and returns null for any other type,
            // including a null argument.
            bool? IsNativeExceptionMeaningNotConnected(Exception ex)
            {
                switch (ex)
                {
                    case NoRouteToHostException _:
                        return true;

                    case PortUnreachableException _:
                        return true;

                    case SocketException _:
                        return true;

                    case UnknownHostException _:
                        return true;

                    default:
                        return null;
                }
            }

            exception = exception ?? throw new ArgumentNullException(nameof(exception));

            switch (exception)
            {
                // Only connect and name-resolution failures count, and any other WebException
                // status falls through to the native checks.
                case WebException wex:
                    switch (wex.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.NameResolutionFailure:
                            return true;
                    }

                    break;
            }

            // Looks at the exception and then at one level of inner exception, not deeper.
            return
                IsNativeExceptionMeaningNotConnected(exception) ??
                IsNativeExceptionMeaningNotConnected(exception.InnerException);
        }

        internal HttpRequestErrorImpl(HttpStatusCode? statusCode, Exception exception)
        {
            StatusCode = statusCode;
            Exception = exception;
        }

        public HttpStatusCode? StatusCode { get; }

        public Exception Exception { get; }

        /// <summary>
        /// An error built from a status code has no exception and reports false. Otherwise the
        /// heuristic answers, possibly with null.
        /// </summary>
        public bool? NotConnected =>
            Exception == null
            ? (bool?) false
            : LikelyRepresentsNoConnection(Exception);
    }
}
