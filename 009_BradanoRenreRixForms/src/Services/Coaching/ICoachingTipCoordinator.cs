/*
 * Coordinates coaching tips per trigger: registers deferred publishing by payload type, records
 * and reports acknowledgements, and exposes the presenter.
 */
namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public interface ICoachingTipCoordinator
    {
        ICoachingTipPresenter Presenter { get; }
        void RegisterForDeferredPublish<TPresentationPayload>(CoachingTipTrigger trigger) where TPresentationPayload : class;
        void Acknowledge(CoachingTipTrigger trigger);
        bool GetHasBeenAcknowledged(CoachingTipTrigger trigger);
    }
}
