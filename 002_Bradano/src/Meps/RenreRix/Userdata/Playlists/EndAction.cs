/*
 * End behaviour for an item: continue, stop, freeze or repeat.
 */
namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    public enum EndAction
    {
        Continue = 0,
        Stop,
        Freeze,
        Repeat
    }
}
