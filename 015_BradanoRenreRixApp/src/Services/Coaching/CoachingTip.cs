using System.Collections.Generic;
using Prism.Events;
using Bradano.RenreRix.App.ViewModels;

namespace Bradano.RenreRix.App.Services.Coaching
{
    /// <summary>
    /// A coaching tip pairs a trigger with the payload that presents it; the payload is checked as
    /// non-null at construction and nothing can change it afterwards.
    /// </summary>
    public class CoachingTip<T> : ICoachingTip<T>
        where T : class
    {
        public CoachingTip(CoachingTipTrigger trigger, T presentationPayload, bool replayOnDemand = false)
        {
            Validation.Requires.NotNull(presentationPayload, nameof(presentationPayload));
            Trigger = trigger;
            PresentationPayload = presentationPayload;
            ReplayOnDemand = replayOnDemand;
        }

        public T PresentationPayload { get; }

        public CoachingTipTrigger Trigger { get; }

        public bool ReplayOnDemand { get; }
    }

    /// <summary>
    /// Title and message may be null, but the path must hold text because the tip has nothing to
    /// play without it.
    /// </summary>
    public class CoachingTipPresentationPayloadLottie
    {
        public CoachingTipPresentationPayloadLottie(string title, string message, string path)
        {
            Validation.Requires.NotNullOrWhiteSpace(path, nameof(path));

            Title = title;
            Message = message;
            Path = path;
        }

        public string Title { get; }

        public string Message { get; }

        public string Path { get; }
    }

    public class CoachingTipTriggeredEvent<T> : PubSubEvent<ICoachingTip<T>>
        where T : class
    {
        /// <summary>
        /// Exposes the subscriptions held by the base PubSubEvent so code in this assembly can
        /// inspect who is listening.
        /// </summary>
        internal ICollection<IEventSubscription> CurrentSubscriptions => Subscriptions;
    }
}
