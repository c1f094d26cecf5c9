/*
 * Exposes endpoints, assembly-internal, as an observable stream of read-only lists.
 */
using System;
using System.Collections.Generic;

namespace Bradano.RenreRix.Services.Endpoints
{
    internal interface IEndpointProvider
    {
        IObservable<IReadOnlyList<Endpoint>> Endpoints { get; }
    }
}
