using Android.App;
using Android.Content;
using Bradano.RenreRix.Forms;

namespace Bradano.RenreRix.Droid
{
    /// <summary>
    /// The device the app runs on, read from the activity's window and the system's memory info.
    /// </summary>
    public class DeviceAndroid : IDevice
    {
        private readonly Activity activity;

        public DeviceAndroid(Activity activity)
        {
            this.activity = activity;
        }

        public bool IsNotchedDevice => this.activity.Window.DecorView.RootWindowInsets?.DisplayCutout != null;

        // An Android app never runs as an iOS app on a Mac.
        public bool IsiOSAppOnMac => false;

        public long TotalRam
        {
            get
            {
                var info = new ActivityManager.MemoryInfo();
                ((ActivityManager)this.activity.GetSystemService(Context.ActivityService)).GetMemoryInfo(info);
                return info.TotalMem;
            }
        }
    }
}
