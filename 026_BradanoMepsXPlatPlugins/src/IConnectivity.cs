/*
 * Declares the kinds of network link and an interface that publishes, as observable streams,
 * whether the internet is reachable and which links are currently active.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Android.Content;
using Android.Net;
using Android.Runtime;
using static Bradano.Meps.XPlat.Plugins.ConnectionType;

namespace Bradano.Meps.XPlat.Plugins
{
    internal enum ConnectionType
    {
        Bluetooth,
        Cellular,
        Ethernet,
        WiFi,
        Other
    }

    internal interface IConnectivity
    {
        IObservable<bool> InternetConnected { get; }

        IObservable<IEnumerable<ConnectionType>> ActiveConnections { get; }
    }
}
