/*
 * Keeps the activity's screen from turning off by setting or clearing the window's KeepScreenOn
 * flag, and reports whether that flag is currently set.
 */
using System;
using Bradano.Meps.XPlat.Media.Services;

namespace Bradano.Meps.XPlat.Media.Services
{
    public class PowerService : IPowerService
    {
        private readonly Android.Views.Window _window;

        public PowerService(Android.App.Activity activity)
        {
            _window = activity.Window;
        }

        /// <summary>
        /// This reads false when the activity had no window or the window had no attributes.
        /// </summary>
        public bool ScreenLockIsPrevented =>
            _window?.Attributes?.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn) == true;

        public void DisableAutoScreenLock()
        {
            if (!ScreenLockIsPrevented)
                _window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
        }

        public void EnableAutoScreenLock()
        {
            if (ScreenLockIsPrevented)
                _window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
        }
    }
}
