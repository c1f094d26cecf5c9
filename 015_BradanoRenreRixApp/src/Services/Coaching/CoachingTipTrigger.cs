/*
 * Eight named values, numbered zero to seven in declaration order, identifying which event a
 * coaching tip is tied to.
 */
namespace Bradano.RenreRix.App.Services.Coaching
{
    public enum CoachingTipTrigger
    {
        AutoOnboarding,
        AutoFirstByTypeNavigation,
        AutoStreamOrDownloadFromGrid,
        AutoStreamOrDownloadFromMediaCategories,
        UserInVideoPlayerRequestsCoaching,
        UserInEmptyPlaylistRequestsCoachingTip,
        AddToPlaylistLibraryMediaOffline,
        AttemptPlaylistActionWhileMediaOffline
    }
}
