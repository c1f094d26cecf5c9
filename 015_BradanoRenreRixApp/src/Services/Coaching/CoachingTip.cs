/*
 * Defines a coaching tip that pairs a trigger with a presentation payload, the slide payload such
 * a tip can carry, and a Prism pub/sub event that delivers tips. When the payload is a list of
 * slides, BarPayload wraps that same list in a ButtonPayload, so there is one button per slide. A
 * slide's message and button text can be set after construction.
 */
using System;
using System.Collections.Generic;
using Prism.Events;
using Bradano.RenreRix.App.ViewModels;

namespace Bradano.RenreRix.App.Services.Coaching
{
    public class CoachingTip<T> : EventArgs, ICoachingTip<T>
        where T : class
    {
        /// <summary>
        /// The payload must not be null, or Validation.Requires throws. A tip is not replayable on
        /// demand unless the caller says so.
        /// </summary>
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

        /// <summary>
        /// A new ButtonPayload is built on every read. The list is passed by reference, so the bar
        /// and the payload share it. Any payload that is not a slide list yields null.
        /// </summary>
        public object BarPayload => PresentationPayload is IReadOnlyList<CoachingTipPresentationPayloadLottie> slides ? new ButtonPayload(slides) : null;
    }

    /// <summary>
    /// A bar of buttons, the first shown first.
    /// </summary>
    public class ButtonPayload
    {
        public ButtonPayload(IReadOnlyList<object> buttons)
        {
            Buttons = buttons;
        }

        public IReadOnlyList<object> Buttons { get; }
    }

    public class CoachingTipPresentationPayloadLottie
    {
        /// <summary>
        /// Only the path is checked: null, empty or whitespace throws. Title and message may be
        /// null.
        /// </summary>
        public CoachingTipPresentationPayloadLottie(string title, string message, string path)
        {
            Validation.Requires.NotNullOrWhiteSpace(path, nameof(path));

            Title = title;
            Message = message;
            Path = path;
        }

        public string Title { get; }

        public string Message { get; private set; }

        public string Path { get; }

        /// <summary>
        /// The text of the button that steps past this slide; null shows the button's image alone.
        /// </summary>
        public string ButtonText { get; private set; }

        public void PopulateMessage(string message) => Message = message;

        public void PopulateButton(string buttonText) => ButtonText = buttonText;
    }

    public class CoachingTipTriggeredEvent<T> : PubSubEvent<ICoachingTip<T>>
        where T : class
    {
        /// <summary>
        /// Exposes Prism's protected subscription collection to code in this assembly.
        /// </summary>
        internal ICollection<IEventSubscription> CurrentSubscriptions => Subscriptions;
    }
}
