// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity) CrossConnectivity, written from this app's callers.
using System.Collections.Generic;
using System.Linq;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new ConnectivityImplementation();
    }

    /// <summary>
    /// The device's network state: connected over WiFi until the device (or a test) calls
    /// <see cref="SetConnectionTypes"/>; no connection types means offline.
    /// </summary>
    public class ConnectivityImplementation : IConnectivity
    {
        private ConnectionType[] _connectionTypes = { ConnectionType.WiFi };

        public bool IsConnected => _connectionTypes.Length > 0;

        public IEnumerable<ConnectionType> ConnectionTypes => _connectionTypes;

        public event ConnectivityChangedEventHandler ConnectivityChanged;

        public event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;

        /// <summary>
        /// Raises ConnectivityTypeChanged when the types differ, and ConnectivityChanged too when
        /// that turns the connection on or off.
        /// </summary>
        public void SetConnectionTypes(params ConnectionType[] connectionTypes)
        {
            var wasConnected = IsConnected;
            if (_connectionTypes.SequenceEqual(connectionTypes))
            {
                return;
            }

            _connectionTypes = connectionTypes.ToArray();
            if (wasConnected != IsConnected)
            {
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = IsConnected });
            }
            ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = IsConnected, ConnectionTypes = _connectionTypes });
        }
    }
}
