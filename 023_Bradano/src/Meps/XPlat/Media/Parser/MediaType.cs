namespace Bradano.Meps.XPlat.Media.Parser
{
    /// <summary>
    /// The kind of media header found in a media information atom (vmhd, smhd, nmhd, gmhd, hmhd).
    /// </summary>
    public enum MediaType
    {
        Unknown,
        Video,
        Sound,
        Null,
        Base,
        Hint,
    }
}
