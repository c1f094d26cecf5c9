namespace Bradano.Meps.XPlat.Media.Utilities
{
    /// <summary>
    /// Whether the platform can encode and decode a codec. Unsupported is the same answer as No.
    /// </summary>
    public enum CodecSupported
    {
        Yes,
        No,
        NotFound,
        Unsupported = No,
    }
}
