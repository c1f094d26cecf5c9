/*
 * Coaching tip with its trigger, a typed presentation payload and a replay flag.
 */
namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public interface ICoachingTip<T>
    {
        CoachingTipTrigger Trigger { get; }
        T PresentationPayload { get; }
        bool ReplayOnDemand { get; }
    }
}
