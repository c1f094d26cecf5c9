// Stand-in for Android.Content.PM (Mono.Android): the installed package's version and
// permission checks against what the device stand-in granted.
using System;
using Android.App;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }

        public string VersionName { get; internal set; }

        public long LongVersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the app's own package is known here; any other name throws, even one Android
            // would find installed.
            if (packageName != AndroidDevice.PackageName)
            {
                throw new NameNotFoundException(packageName);
            }

            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = AndroidDevice.VersionName,
                LongVersionCode = AndroidDevice.VersionCode
            };
        }

        /// <summary>
        /// The package name is ignored here; every package gets the app's own grants.
        /// </summary>
        public Permission CheckPermission(string permName, string packageName) =>
            AndroidDevice.GrantedPermissions.ContainsKey(permName) ? Permission.Granted : Permission.Denied;

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}
