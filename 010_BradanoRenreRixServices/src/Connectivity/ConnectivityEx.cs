/*
 * Both UsingCellular overloads answer whether cellular is the device's only link. Each reads the
 * reported connection kinds into a list once. It returns true only when cellular is present and
 * neither WiFi nor a wired kind is. One overload reads Xamarin.Essentials profiles.
 */
using System.Linq;
using Plugin.Connectivity.Abstractions;
using Xamarin.Essentials;

namespace Bradano.RenreRix.Services.Connectivity
{
    /// <summary>
    /// Extension holder for connectivity helpers.
    /// </summary>
    public static class ConnectivityEx
    {
        /// <summary>
        /// True when the device is online only over a cellular connection.
        /// </summary>
        public static bool UsingCellular(this Xamarin.Essentials.Interfaces.IConnectivity connectivity)
        {
            var profiles = connectivity.ConnectionProfiles.ToList();
            return profiles.Contains(ConnectionProfile.Cellular)
                && !profiles.Contains(ConnectionProfile.WiFi)
                && !profiles.Contains(ConnectionProfile.Ethernet);
        }

        /// <summary>
        /// This overload reads the Plugin.Connectivity connection types and treats Desktop as the
        /// wired kind. Cellular plus Desktop therefore returns false.
        /// </summary>
        public static bool UsingCellular(this IConnectivity connectivity)
        {
            var types = connectivity.ConnectionTypes.ToList();
            return types.Contains(ConnectionType.Cellular)
                && !types.Contains(ConnectionType.WiFi)
                && !types.Contains(ConnectionType.Desktop);
        }
    }
}
