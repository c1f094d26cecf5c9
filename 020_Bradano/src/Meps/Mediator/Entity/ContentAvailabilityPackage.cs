/*
 * Immutable outcome of a content-availability check, holding either a set of per-language results
 * or an HTTP request error. Create leaves the error null and WithError leaves the set null, so
 * callers test one of them to tell which case they have.
 */
using System.Collections.Generic;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.Entity
{
    internal sealed class ContentAvailabilityPackage : IContentAvailabilityPackage
    {
        private ContentAvailabilityPackage(ISet<IContentAvailability> availableContents, IHttpRequestError error)
        {
            AvailableContents = availableContents;
            DataRetrievalError = error;
        }

        public ISet<IContentAvailability> AvailableContents { get; }

        public IHttpRequestError DataRetrievalError { get; }

        internal static ContentAvailabilityPackage Create(ISet<IContentAvailability> results) => new ContentAvailabilityPackage(results, null);

        /// <summary>
        /// AvailableContents is null here, not an empty set.
        /// </summary>
        internal static ContentAvailabilityPackage WithError(IHttpRequestError error) => new ContentAvailabilityPackage(null, error);
    }
}
