// Stand-in for AndroidX.Core.App (Xamarin.AndroidX.Core): ActivityCompat permission requests,
// answered the way AndroidDevice.GrantPermissionRequests says.
using System.Linq;
using Android.App;
using Android.Content.PM;

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// No dialog is shown, unlike AndroidX, which asks the user; the answers come only from
        /// AndroidDevice's grants.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var results = permissions.Select(permission =>
            {
                if (AndroidDevice.GrantPermissionRequests)
                {
                    AndroidDevice.GrantedPermissions[permission] = true;
                }

                return AndroidDevice.GrantedPermissions.ContainsKey(permission) ? Permission.Granted : Permission.Denied;
            }).ToArray();
            activity.RunOnUiThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }
}
