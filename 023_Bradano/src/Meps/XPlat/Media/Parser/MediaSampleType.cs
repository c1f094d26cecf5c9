namespace Bradano.Meps.XPlat.Media.Parser
{
    /// <summary>
    /// The sample entry format named in a sample description atom.
    /// </summary>
    public enum MediaSampleType
    {
        Unknown,
        MP4V,
        AVC1,
        H263,
        HVC1,
        HEV1,
        JPEG,
        PNG,
        MP3,
        MP4A,
        TX3G,
        Text,
        RTP,
        SAMR,
        SAWB,
    }
}
