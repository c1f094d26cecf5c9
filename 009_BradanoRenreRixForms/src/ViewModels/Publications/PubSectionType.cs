namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    /// <summary>
    /// Layout of a publication section.
    /// </summary>
    public enum PubSectionType
    {
        List,
        Grid
    }
}
