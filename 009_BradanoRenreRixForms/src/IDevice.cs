namespace Bradano.RenreRix.Forms
{
    /// <summary>
    /// What the app needs to know about the device it runs on.
    /// </summary>
    public interface IDevice
    {
        bool IsNotchedDevice { get; }
        bool IsiOSAppOnMac { get; }
        /// <summary>Total memory, in bytes.</summary>
        long TotalRam { get; }
    }
}
