// Stand-in for Xamarin.Essentials DeviceInfo, DevicePlatform and DeviceDisplay, written from this
// app's callers. The values describe the device the app runs on; the device stand-in sets them.
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Settable here, with Name and Version taken from the host machine; Xamarin.Essentials makes
    /// them read-only values of the device.
    /// </summary>
    public static class DeviceInfo
    {
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;

        public static string Name { get; set; } = Environment.MachineName;

        public static Version Version { get; set; } = Environment.OSVersion.Version;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => _name == null ? 0 : _name.GetHashCode();
        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A fixed 1280 by 800 at density 1 until something sets it; Xamarin.Essentials reads the
        /// real display.
        /// </summary>
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(1280, 800, 1.0);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        /// <summary>Width in pixels.</summary>
        public double Width { get; }

        /// <summary>Height in pixels.</summary>
        public double Height { get; }

        /// <summary>Pixels per density-independent unit.</summary>
        public double Density { get; }
    }
}
