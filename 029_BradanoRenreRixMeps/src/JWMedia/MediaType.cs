namespace Bradano.RenreRix.Meps.JWMedia
{
    public enum MediaType
    {
        Undefined,
        Audio,
        Video,
        Image
    }

    /// <summary>
    /// Where an installed media file came from.
    /// </summary>
    public enum MediaSource
    {
        Unknown,
        JWOrg,
        Jwpub,
        JwPubMedia,
        Mediator
    }
}
