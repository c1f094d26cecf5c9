using System;

namespace Bradano.Meps.XPlat.Http
{
    /// <summary>
    /// Contains methods for creating instances of <see cref="IHttpRequestResult{TPayload}"/>.
    /// </summary>
    public static class HttpRequestResult
    {
        /// <summary>
        /// Creates a new instance of <see cref="IHttpRequestResult{TPayload}"/> from
        /// the given <paramref name="payload"/>, for the download request for
        /// resource <paramref name="originalRequestUri"/>.
        /// </summary>
        /// <typeparam name="TPayload">The type of the payload.</typeparam>
        /// <param name="originalRequestUri">The original resource URI that was
        /// requested to be downloaded.</param>
        /// <param name="payload">The downloaded payload itself.</param>
        /// <returns>A new instance of <see cref="IHttpRequestResult{TPayload}"/>
        /// using <paramref name="payload"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="originalRequestUri"/> is <c>null</c>.
        /// </exception>
        public static IHttpRequestResult<TPayload> FromSuccess<TPayload>(
            Uri originalRequestUri,
            TPayload payload)
        {
            // The URI is checked here so that every result carries a non-null OriginalRequestUri.
            originalRequestUri = originalRequestUri ?? throw
                new ArgumentNullException(nameof(originalRequestUri));

            return new HttpRequestResultImpl<TPayload>(
                originalRequestUri,
                payload,
                null);
        }

        /// <summary>
        /// Creates a new instance of <see cref="IHttpRequestResult{TPayload}"/>
        /// from the given <paramref name="error"/>, for the download request
        /// for resource <paramref name="originalRequestUri"/>.
        /// </summary>
        /// <typeparam name="TPayload">The type of the payload.</typeparam>
        /// <param name="originalRequestUri">The original resource URI that was
        /// requested to be downloaded.</param>
        /// <param name="error">The error for the download request.</param>
        /// <returns>A new instance of <see cref="IHttpRequestResult{TPayload}"/>
        /// using <paramref name="error"/></returns>
        /// <exception cref="ArgumentNullException">
        /// When <paramref name="originalRequestUri"/> or <paramref name="error"/>
        /// are <c>null</c>.
        /// </exception>
        public static IHttpRequestResult<TPayload> FromError<TPayload>(
            Uri originalRequestUri,
            IHttpRequestError error)
        {
            // Both arguments are checked before construction, so an error result always has a
            // non-null Error.
            originalRequestUri = originalRequestUri ?? throw
                new ArgumentNullException(nameof(originalRequestUri));

            error = error ?? throw
                new ArgumentNullException(nameof(error));

            // Payload is left at default(TPayload), so callers must check Error before reading
            // Payload.
            return new HttpRequestResultImpl<TPayload>(
                originalRequestUri,
                default,
                error);
        }

        /// <summary>
        /// Immutable holder; success and failure are told apart only by whether Error is null.
        /// </summary>
        private class HttpRequestResultImpl<TPayload> : IHttpRequestResult<TPayload>
        {
            internal HttpRequestResultImpl(
                Uri originalRequestUri,
                TPayload payload,
                IHttpRequestError? error)
            {
                OriginalRequestUri = originalRequestUri;
                Payload = payload;
                Error = error;
            }

            public Uri OriginalRequestUri { get; }

            public TPayload Payload { get; }

            public IHttpRequestError? Error { get; }
        }
    }
}
