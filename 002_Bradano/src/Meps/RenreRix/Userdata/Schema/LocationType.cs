/*
 * Internal kinds of stored location, numbered from 0.
 */
namespace Bradano.Meps.RenreRix.Userdata.Schema
{
    internal enum LocationType
    {
        DocumentOrBibleChapter = 0,
        Publication,
        MediatorAudio,
        MediatorVideo
    }
}
