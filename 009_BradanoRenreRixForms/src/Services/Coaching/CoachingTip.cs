/*
 * Immutable coaching tip that pairs a trigger with a payload of reference type T. The constructor
 * rejects a null payload before any property is set.
 */
using Validation;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public class CoachingTip<T> : ICoachingTip<T> where T : class
    {
        public CoachingTip(
            CoachingTipTrigger trigger,
            T presentationPayload,
            bool replayOnDemand = false
        )
        {
            presentationPayload.RequiresNotNull(nameof(presentationPayload));

            Trigger = trigger;
            PresentationPayload = presentationPayload;
            ReplayOnDemand = replayOnDemand;
        }

        public T PresentationPayload { get; }

        public CoachingTipTrigger Trigger { get; }

        /// <summary>
        /// When true, CoachingTipCoordinator neither records acknowledgement nor unsubscribes after
        /// presenting, so the tip can show again.
        /// </summary>
        public bool ReplayOnDemand { get; }
    }
}
