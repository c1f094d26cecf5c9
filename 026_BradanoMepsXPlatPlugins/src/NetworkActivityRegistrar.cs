/*
 * Counts concurrent network activities in a process-wide counter and pushes true or false to
 * NetworkActivity.ActivitySubject whenever the count crosses zero. An async-local test instance,
 * if set for the current flow, takes over both calls and leaves the counter untouched.
 */
using System.Threading;

namespace Bradano.Meps.XPlat.Plugins
{
    internal static class NetworkActivityRegistrar
    {
        /// <summary>
        /// AsyncLocal keeps a substitute registrar scoped to one async flow, so parallel flows do
        /// not see each other's instance.
        /// </summary>
        private static readonly AsyncLocal<INetworkActivityRegistrar> LocalTestInstance = new AsyncLocal<INetworkActivityRegistrar>();
        private static int _activityCount;

        internal static INetworkActivityRegistrar TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }

        internal static void RegisterActivity()
        {
            var testInstance = TestInstance;
            if (testInstance != null)
            {
                testInstance.RegisterActivity();
                return;
            }

            // Locking the subject serializes counter updates with the check-and-publish step, so
            // two threads cannot both emit the same transition.
            lock (NetworkActivity.ActivitySubject)
            {
                _activityCount++;
                var newActivityState = _activityCount > 0;
                // Values are published only on a state change: going from 0 to 1 emits true, and
                // going from 1 to 2 emits nothing.
                if (NetworkActivity.ActivitySubject.Value != newActivityState)
                {
                    NetworkActivity.ActivitySubject.OnNext(_activityCount > 0);
                }
            }
        }

        internal static void UnregisterActivity()
        {
            var testInstance = TestInstance;
            if (testInstance != null)
            {
                testInstance.UnregisterActivity();
                return;
            }

            lock (NetworkActivity.ActivitySubject)
            {
                // The count is clamped at zero, so an extra unregister keeps it at 0 instead of
                // going negative, and no value is published.
                if (_activityCount > 0)
                {
                    _activityCount--;
                }

                var newActivityState = _activityCount > 0;
                if (NetworkActivity.ActivitySubject.Value != newActivityState)
                {
                    NetworkActivity.ActivitySubject.OnNext(_activityCount > 0);
                }
            }
        }
    }
}
