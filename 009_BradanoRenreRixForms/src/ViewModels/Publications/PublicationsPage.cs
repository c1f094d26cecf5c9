/*
 * Names the publications pages that a launch item's PageType can hold.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Publications
{
    public enum PublicationsPage
    {
        ByType,
        WhatsNew,
        Downloaded,
        PendingUpdates,
        ConventionReleases,
    }
}
