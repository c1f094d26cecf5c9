/*
 * Carries a request's outcome as an immutable result that holds the request URI plus either a
 * payload or an error. All constructors chain to the URI-only constructor, so a null URI always
 * throws ArgumentNullException. The static helpers build empty or failure results, and
 * TransformPayload maps a successful payload to another type. A result built from a failure keeps
 * that failure's URI and error but not its payload type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Bradano.Meps.XPlat.Plugins
{
    public interface INetworkRequestResult<TPayload> : INetworkRequestResult
    {
        TPayload Payload { get; }
    }

    public class NetworkRequestResult<TPayload> : INetworkRequestResult<TPayload>
    {
        /// <summary>
        /// A null failure makes the chained constructor throw ArgumentNullException, so
        /// failure.Error is never read in that case. A failure without an error throws
        /// ArgumentException.
        /// </summary>
        internal NetworkRequestResult(INetworkRequestResult failure) : this(failure?.OriginalRequestUri)
        {
            if (failure.Error == null)
            {
                throw new ArgumentException("failure should be a failed NetworkRequestResult");
            }

            Error = failure.Error;
        }

        /// <summary>
        /// A failure needs a non-null error, because a result's error is what separates a failure
        /// from a success.
        /// </summary>
        internal NetworkRequestResult(Uri originalRequestUri, INetworkError error) : this(originalRequestUri)
        {
            Error = error ?? throw new ArgumentNullException(nameof(error));
        }

        /// <summary>
        /// A null or default payload is accepted here, which gives a result with neither payload
        /// nor error.
        /// </summary>
        internal NetworkRequestResult(Uri originalRequestUri, TPayload payload) : this(originalRequestUri)
        {
            Payload = payload;
        }

        internal NetworkRequestResult(Uri originalRequestUri)
        {
            OriginalRequestUri = originalRequestUri ?? throw new ArgumentNullException(nameof(originalRequestUri));
        }

        public Uri OriginalRequestUri { get; }

        public TPayload Payload { get; }

        public INetworkError Error { get; }
    }

    public static class NetworkRequestResultExtensions
    {
        /// <summary>
        /// The new result holds only the URI and the transformed payload, with no error. A payload
        /// equal to its type's default is rejected even for value types: an int payload of 0 throws
        /// ArgumentException, just as a null reference does.
        /// </summary>
        public static INetworkRequestResult<TTransformedPayload> TransformPayload<TPayload, TTransformedPayload>(this INetworkRequestResult<TPayload> networkRequestResult, Func<TPayload, TTransformedPayload> transformationFunc)
        {
            if (EqualityComparer<TPayload>.Default.Equals(networkRequestResult.Payload, default))
            {
                throw new ArgumentException("Payload must not be null or default. To transform the type of a NetworkRequestResult with an unset payload use the constructor taking an existing failure result.");
            }

            return new NetworkRequestResult<TTransformedPayload>(networkRequestResult.OriginalRequestUri, transformationFunc(networkRequestResult.Payload));
        }
    }

    public static class NetworkRequestResult
    {
        /// <summary>
        /// NoOp results carry only the URI, with payload and error both left at default.
        /// </summary>
        public static INetworkRequestResult<TPayload> NoOp<TPayload>(Uri originalRequestUri) => new NetworkRequestResult<TPayload>(originalRequestUri);

        public static INetworkRequestResult NoOp(Uri originalRequestUri) => new NetworkRequestResult<object>(originalRequestUri);

        public static INetworkRequestResult<TPayload> FromFailure<TPayload>(INetworkRequestResult failure) => new NetworkRequestResult<TPayload>(failure);

        public static INetworkRequestResult FromFailure(INetworkRequestResult failure) => new NetworkRequestResult<object>(failure);
    }
}
