/*
 * Kind of media an item plays: audio, video or image.
 */
namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    public enum PlaybackMediaType
    {
        Audio = 0,
        Video,
        Image,
    }
}
