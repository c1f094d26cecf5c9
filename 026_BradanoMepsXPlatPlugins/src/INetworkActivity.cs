/*
 * Publishes a stream that says whether any network activity is ongoing.
 */
using System;

namespace Bradano.Meps.XPlat.Plugins
{
    public interface INetworkActivity
    {
        IObservable<bool> Active { get; }
    }
}
