/*
 * Situations that can raise a coaching tip: automatic ones prefixed Auto, plus two the user
 * requests.
 */
namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public enum CoachingTipTrigger
    {
        AutoOnboarding,
        AutoFirstByTypeNavigation,
        AutoStreamOrDownloadFromGrid,
        AutoStreamOrDownloadFromMediaCategories,
        UserInVideoPlayerRequestsCoaching,
        UserInEmptyPlaylistRequestsCoachingTip,
    }
}
