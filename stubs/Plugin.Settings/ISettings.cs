// Stand-in for Plugin.Settings (Xam.Plugins.Settings) ISettings, written from this app's callers.
using System;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// App settings by key, for the value types the app stores.
    /// </summary>
    public interface ISettings
    {
        bool GetValueOrDefault(string key, bool defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        long GetValueOrDefault(string key, long defaultValue);
        double GetValueOrDefault(string key, double defaultValue);
        string GetValueOrDefault(string key, string defaultValue);
        DateTime GetValueOrDefault(string key, DateTime defaultValue);

        void AddOrUpdateValue(string key, bool value);
        void AddOrUpdateValue(string key, int value);
        void AddOrUpdateValue(string key, long value);
        void AddOrUpdateValue(string key, double value);
        void AddOrUpdateValue(string key, string value);
        void AddOrUpdateValue(string key, DateTime value);

        bool Contains(string key);

        void Remove(string key);
    }
}
