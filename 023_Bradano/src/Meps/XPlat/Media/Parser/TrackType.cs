namespace Bradano.Meps.XPlat.Media.Parser
{
    public enum TrackType
    {
        Unknown,
        Video,
        Audio,
        Thumbnail,
        Timecode,
        Hint,
    }
}
