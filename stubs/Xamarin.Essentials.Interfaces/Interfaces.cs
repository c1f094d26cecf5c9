// Stand-in for Xamarin.Essentials.Interfaces (the interfaces), written from this app's callers.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials.Interfaces
{
    public interface IDeviceInfo
    {
        string Name { get; }

        DevicePlatform Platform { get; }
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }

        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }

        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    /// <summary>
    /// Xamarin.Essentials' preferences also offer Clear, float values and overloads taking a shared
    /// container name, which this interface lacks.
    /// </summary>
    public interface IPreferences
    {
        bool ContainsKey(string key);
        void Remove(string key);

        string Get(string key, string defaultValue);
        bool Get(string key, bool defaultValue);
        int Get(string key, int defaultValue);
        long Get(string key, long defaultValue);
        double Get(string key, double defaultValue);
        DateTime Get(string key, DateTime defaultValue);

        void Set(string key, string value);
        void Set(string key, bool value);
        void Set(string key, int value);
        void Set(string key, long value);
        void Set(string key, double value);
        void Set(string key, DateTime value);
    }
}
