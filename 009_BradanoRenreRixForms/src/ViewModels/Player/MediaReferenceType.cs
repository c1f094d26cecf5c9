namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    /// <summary>
    /// Kind of item a media marker refers to.
    /// </summary>
    public enum MediaReferenceType
    {
        Video,
        Image,
    }
}
