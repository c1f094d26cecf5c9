// Stand-in for Plugin.Settings (Xam.Plugins.Settings) CrossSettings, written from this app's callers.
// Values are kept as JSON in settings.json in the Personal folder ($HOME/Documents here; the device
// stand-in points HOME at the app's private folder), read once and written back on every change.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();

        private sealed class FileSettings : ISettings
        {
            private readonly object _gate = new object();
            private string _path;
            private JObject _values;

            public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue);
            public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);
            public long GetValueOrDefault(string key, long defaultValue) => Get(key, defaultValue);
            public double GetValueOrDefault(string key, double defaultValue) => Get(key, defaultValue);
            public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);
            public DateTime GetValueOrDefault(string key, DateTime defaultValue) => Get(key, defaultValue);

            public void AddOrUpdateValue(string key, bool value) => Set(key, value);
            public void AddOrUpdateValue(string key, int value) => Set(key, value);
            public void AddOrUpdateValue(string key, long value) => Set(key, value);
            public void AddOrUpdateValue(string key, double value) => Set(key, value);
            public void AddOrUpdateValue(string key, string value) => Set(key, value);
            public void AddOrUpdateValue(string key, DateTime value) => Set(key, value);

            public bool Contains(string key)
            {
                lock (_gate)
                {
                    return Values.ContainsKey(key);
                }
            }

            public void Remove(string key)
            {
                lock (_gate)
                {
                    if (Values.Remove(key))
                    {
                        Save();
                    }
                }
            }

            /// <summary>
            /// A stored value of another type is converted, and throws when it cannot be.
            /// </summary>
            private T Get<T>(string key, T defaultValue)
            {
                lock (_gate)
                {
                    return Values.TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue;
                }
            }

            private void Set<T>(string key, T value)
            {
                lock (_gate)
                {
                    Values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                    Save();
                }
            }

            private JObject Values
            {
                get
                {
                    // Read again when HOME has moved, so each host (or test) gets its own file.
                    var path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify),
                        "settings.json");
                    if (_values == null || _path != path)
                    {
                        _path = path;
                        _values = new JObject();
                        if (File.Exists(_path))
                        {
                            // Dates stay strings, so a stored string comes back exactly as written.
                            using (var reader = new JsonTextReader(File.OpenText(_path)) { DateParseHandling = DateParseHandling.None })
                            {
                                _values = JObject.Load(reader);
                            }
                        }
                    }
                    return _values;
                }
            }

            /// <summary>
            /// Written to a side file and moved over, so a crash never leaves half a file.
            /// </summary>
            private void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var temporaryPath = _path + ".tmp";
                File.WriteAllText(temporaryPath, _values.ToString(Formatting.Indented));
                File.Move(temporaryPath, _path, true);
            }
        }
    }
}
