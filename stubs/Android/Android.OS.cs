// Stand-in for Android.OS (Mono.Android): the platform version the device reports, public
// directory names and Bundle.
namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        Q = 29,
        R = 30,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The API level of the device; the device stand-in may set another.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        public const string DirectoryMovies = "Movies";
        public const string DirectoryMusic = "Music";
    }

    /// <summary>Saved instance state; the stand-in never saves any, so activities get null.</summary>
    public sealed class Bundle : Java.Lang.Object
    {
    }
}
