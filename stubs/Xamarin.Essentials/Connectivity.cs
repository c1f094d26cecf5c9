// Stand-in for Xamarin.Essentials Connectivity, written from this app's callers. The network state
// is the device's: the device stand-in sets it with SetState, which raises ConnectivityChanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// This stub starts at a fixed state, Internet over WiFi; Xamarin.Essentials reports the
        /// device's actual state.
        /// </summary>
        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; private set; } = new[] { ConnectionProfile.WiFi };

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// Xamarin.Essentials has no such method; here the event fires only when the access or the
        /// deduplicated profiles change.
        /// </summary>
        public static void SetState(NetworkAccess access, params ConnectionProfile[] profiles)
        {
            var newProfiles = (profiles ?? new ConnectionProfile[0]).Distinct().ToArray();
            lock (Gate)
            {
                if (access == NetworkAccess && newProfiles.SequenceEqual(ConnectionProfiles))
                {
                    return;
                }
                NetworkAccess = access;
                ConnectionProfiles = newProfiles;
            }
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access, newProfiles));
        }
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4,
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }
}
