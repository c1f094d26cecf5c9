// Stand-in for AndroidX.Core.Content.PM (Xamarin.AndroidX.Core): PackageInfoCompat.
using Android.Content.PM;

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        /// <summary>
        /// Reads LongVersionCode on every API level, unlike AndroidX, which falls back to
        /// VersionCode below API 28.
        /// </summary>
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}
