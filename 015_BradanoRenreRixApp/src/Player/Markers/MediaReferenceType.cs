namespace Bradano.RenreRix.App.Player.Markers
{
    public enum MediaReferenceType
    {
        Video,
        Image,
        None,
        CrossReference,
        ExtractReference,
        Link,
    }
}
