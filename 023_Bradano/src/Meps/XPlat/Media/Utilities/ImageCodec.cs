namespace Bradano.Meps.XPlat.Media.Utilities
{
    /// <summary>
    /// Image encodings the image tools can read or write.
    /// </summary>
    public enum ImageCodec
    {
        Jpeg,
        Png,
        Heic,
        Gif,
    }
}
