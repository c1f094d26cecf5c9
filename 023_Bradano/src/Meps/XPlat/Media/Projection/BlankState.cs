namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// What the second screen shows when nothing is projected: nothing, or the watermark.
    /// </summary>
    public enum BlankState
    {
        Empty,
        Watermark,
    }
}
