using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.Settings.Abstractions;

namespace Bradano.RenreRix.Core.Settings
{
    /// <summary>
    /// A setting kept as text under a key, whose value is observed: Value emits the stored value
    /// (or the default) and every later update.
    /// </summary>
    public sealed class ObservableSetting<T>
    {
        private readonly ISettings _settings;
        private readonly string _key;
        private readonly BehaviorSubject<T> _value;

        public ObservableSetting(ISettings settings, string key, T defaultValue, Func<string, T> parse)
        {
            _settings = settings;
            _key = key;
            var stored = settings.GetValueOrDefault(key, (string)null);
            _value = new BehaviorSubject<T>(stored == null ? defaultValue : parse(stored));
        }

        public IObservable<T> Value => _value.AsObservable();

        public void Update(T value)
        {
            _settings.AddOrUpdateValue(_key, value.ToString());
            _value.OnNext(value);
        }
    }
}
