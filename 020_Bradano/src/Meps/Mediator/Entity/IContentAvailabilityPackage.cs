/*
 * Groups availability results in a set, with a nullable error for the data retrieval.
 */
using System.Collections.Generic;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.Entity
{
    public interface IContentAvailabilityPackage
    {
        ISet<IContentAvailability> AvailableContents { get; }

        IHttpRequestError? DataRetrievalError { get; }
    }
}
