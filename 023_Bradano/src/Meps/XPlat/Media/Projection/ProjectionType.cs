namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// What the second screen is showing.
    /// </summary>
    public enum ProjectionType
    {
        Stopped,
        Default,
        Video,
        Image,
    }
}
