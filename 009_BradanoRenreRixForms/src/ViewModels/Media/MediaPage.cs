/*
 * Names the media pages that a media launch item's PageType can hold.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public enum MediaPage
    {
        Video,
        WhatsNew,
        Downloaded,
        PendingUpdates,
    }
}
