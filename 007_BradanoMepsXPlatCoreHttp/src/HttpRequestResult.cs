/*
 * Factory for request results that hold either a payload or an error. FromSuccess rejects a
 * default payload and sets no error, while FromError requires an error and leaves the payload at
 * its default. Results built through these two factories therefore never carry both a payload and
 * an error.
 */
using System;
using System.Collections.Generic;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Expresses the results of a HTTP request as payload and/or an execution error
    /// </summary>
    public static class HttpRequestResult
    {
        /// <summary>
        /// Immutable holder. It keeps the original request URI so that callers can tell which
        /// request a result belongs to.
        /// </summary>
        internal sealed class HttpRequestResultImpl<TPayload>: IHttpRequestResult<TPayload>
        {
            internal HttpRequestResultImpl(Uri originalRequestUri, TPayload payload, IHttpRequestError error)
            {
                OriginalRequestUri = originalRequestUri;
                Payload = payload;
                Error = error;
            }

            public Uri OriginalRequestUri { get; }

            public TPayload Payload { get; }

            public IHttpRequestError Error { get; }
        }

        public static IHttpRequestResult<TPayload> FromSuccess<TPayload>(Uri originalRequestUri, TPayload payload)
        {
            if (originalRequestUri == null)
            {
                throw new ArgumentNullException(nameof(originalRequestUri));
            }

            // Uses the default equality comparer, so a null reference is rejected. For value
            // types, a payload equal to that type's default value is rejected too.
            if (EqualityComparer<TPayload>.Default.Equals(payload, default))
            {
                throw new ArgumentException("Payload must not be null or default");
            }

            // The error is left null, and that null is how a success is recognised.
            return new HttpRequestResultImpl<TPayload>(originalRequestUri, payload, default);
        }

        public static IHttpRequestResult<TPayload> FromError<TPayload>(Uri originalRequestUri, IHttpRequestError error)
        {
            if (originalRequestUri == null)
            {
                throw new ArgumentNullException(nameof(originalRequestUri));
            }

            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }

            // The payload is left at default (null for reference types), and a non-null Error
            // marks the failure.
            return new HttpRequestResultImpl<TPayload>(originalRequestUri, default, error);
        }
    }
}
