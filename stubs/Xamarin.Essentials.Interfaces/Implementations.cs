// Stand-in for Xamarin.Essentials.Interfaces (the implementations), written from this app's
// callers: each forwards to the static Xamarin.Essentials class of the same name.
using System;
using System.Collections.Generic;
using Xamarin.Essentials.Interfaces;

namespace Xamarin.Essentials.Implementation
{
    /// <summary>
    /// Xamarin.Essentials' IDeviceInfo implementation also reports model, manufacturer, version,
    /// idiom and device type; this one gives only the name and the platform.
    /// </summary>
    public class DeviceInfoImplementation : IDeviceInfo
    {
        public string Name => DeviceInfo.Name;

        public DevicePlatform Platform => DeviceInfo.Platform;
    }

    public class ConnectivityImplementation : IConnectivity
    {
        public NetworkAccess NetworkAccess => Connectivity.NetworkAccess;

        public IEnumerable<ConnectionProfile> ConnectionProfiles => Connectivity.ConnectionProfiles;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add => Connectivity.ConnectivityChanged += value;
            remove => Connectivity.ConnectivityChanged -= value;
        }
    }

    public class PreferencesImplementation : IPreferences
    {
        public bool ContainsKey(string key) => Preferences.ContainsKey(key);
        public void Remove(string key) => Preferences.Remove(key);

        public string Get(string key, string defaultValue) => Preferences.Get(key, defaultValue);
        public bool Get(string key, bool defaultValue) => Preferences.Get(key, defaultValue);
        public int Get(string key, int defaultValue) => Preferences.Get(key, defaultValue);
        public long Get(string key, long defaultValue) => Preferences.Get(key, defaultValue);
        public double Get(string key, double defaultValue) => Preferences.Get(key, defaultValue);
        public DateTime Get(string key, DateTime defaultValue) => Preferences.Get(key, defaultValue);

        public void Set(string key, string value) => Preferences.Set(key, value);
        public void Set(string key, bool value) => Preferences.Set(key, value);
        public void Set(string key, int value) => Preferences.Set(key, value);
        public void Set(string key, long value) => Preferences.Set(key, value);
        public void Set(string key, double value) => Preferences.Set(key, value);
        public void Set(string key, DateTime value) => Preferences.Set(key, value);
    }
}
