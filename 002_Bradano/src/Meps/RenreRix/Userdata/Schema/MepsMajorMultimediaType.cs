/*
 * Internal media categories, from audio to unknown, numbered from 0.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    internal enum MepsMajorMultimediaType
    {
        Audio = 0,
        Image,
        Video,
        Document,
        Unknown
    }
}
