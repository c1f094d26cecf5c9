/*
 * Describes a request outcome by its request URI and an optional error.
 */
using System;
using System.Net.Http;

namespace Bradano.Meps.XPlat.Plugins
{
    public interface INetworkRequestResult
    {
        Uri OriginalRequestUri { get; }

        INetworkError Error { get; }
    }
}
