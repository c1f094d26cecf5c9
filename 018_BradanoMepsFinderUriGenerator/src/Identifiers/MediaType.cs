/*
 * Separates audio from video media, where Audio has the underlying value 0 and Video has 1.
 */
namespace Bradano.Meps.FinderUriGenerator.Identifiers
{
    public enum MediaType
    {
        Audio, Video
    }
}
