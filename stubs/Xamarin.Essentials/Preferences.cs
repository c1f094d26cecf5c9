// Stand-in for Xamarin.Essentials Preferences, written from this app's callers.
// Values are kept as JSON in xamarin.essentials.preferences.json in the Personal folder
// ($HOME/Documents here; the device stand-in points HOME at the app's private folder), read once
// and written back on every change.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly object Gate = new object();
        private static string _loadedPath;
        private static JObject _values;

        public static bool ContainsKey(string key)
        {
            lock (Gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void Remove(string key)
        {
            lock (Gate)
            {
                if (Values.Remove(key))
                {
                    Save();
                }
            }
        }

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);
        public static int Get(string key, int defaultValue) => Read(key, defaultValue);
        public static long Get(string key, long defaultValue) => Read(key, defaultValue);
        public static double Get(string key, double defaultValue) => Read(key, defaultValue);
        public static DateTime Get(string key, DateTime defaultValue) => Read(key, defaultValue);

        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, bool value) => Write(key, value);
        public static void Set(string key, int value) => Write(key, value);
        public static void Set(string key, long value) => Write(key, value);
        public static void Set(string key, double value) => Write(key, value);
        /// <summary>
        /// DateTime values are kept as JSON dates here, while Xamarin.Essentials stores them as the
        /// long that ToBinary gives.
        /// </summary>
        public static void Set(string key, DateTime value) => Write(key, value);

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify),
                "xamarin.essentials.preferences.json");

        // Reloaded whenever the Personal folder changes, so a host that moves HOME gets its own file.
        private static JObject Values
        {
            get
            {
                var path = FilePath;
                if (_values == null || _loadedPath != path)
                {
                    _loadedPath = path;
                    _values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                }
                return _values;
            }
        }

        private static T Read<T>(string key, T defaultValue)
        {
            lock (Gate)
            {
                if (!Values.TryGetValue(key, out var token) || token.Type == JTokenType.Null)
                {
                    return defaultValue;
                }
                try
                {
                    return token.ToObject<T>();
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is JsonException || e is ArgumentException)
                {
                    // A value stored under another type reads as the default.
                    return defaultValue;
                }
            }
        }

        private static void Write<T>(string key, T value)
        {
            lock (Gate)
            {
                if (value == null)
                {
                    Values.Remove(key);
                }
                else
                {
                    Values[key] = JToken.FromObject(value);
                }
                Save();
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_loadedPath));
            var temp = _loadedPath + ".tmp";
            File.WriteAllText(temp, _values.ToString(Formatting.Indented));
            File.Move(temp, _loadedPath, true);
        }
    }
}
