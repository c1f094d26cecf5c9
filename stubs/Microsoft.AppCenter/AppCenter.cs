// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes, written from this app's callers: it sends nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static Type[] _services = Array.Empty<Type>();

        /// <summary>
        /// Starts the given services; the app secret is not used since nothing is sent.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            _services = _services.Union(services).ToArray();
        }

        internal static void Record(Type service, bool enabled, string text, IDictionary<string, string> properties)
        {
            if (enabled && _services.Contains(service))
            {
                Trace.WriteLine($"{service.Name}: {text}"
                    + string.Concat((properties ?? new Dictionary<string, string>()).Select(p => $" {p.Key}={p.Value}")));
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        private static bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            _enabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Written to the trace while started and enabled.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) =>
            AppCenter.Record(typeof(Analytics), _enabled, name, properties);
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        private static bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            _enabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Written to the trace while started and enabled.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
            AppCenter.Record(typeof(Crashes), _enabled, $"{exception.GetType().Name}: {exception.Message}", properties);
    }
}
