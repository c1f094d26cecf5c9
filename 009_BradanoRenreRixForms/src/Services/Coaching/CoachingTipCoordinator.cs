using System;
using Prism.Events;
using Plugin.Settings.Abstractions;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.Core.Settings;
using System.Collections.Concurrent;
using CommonServiceLocator;
using Validation;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    /// <summary>
    /// Shows each coaching tip until acknowledged and stores acknowledgements in settings keyed by
    /// trigger name.
    /// </summary>
    public class CoachingTipCoordinator : ICoachingTipCoordinator
    {
        /// <summary>
        /// Sentinel for a missing setting; every trigger that has been acknowledged stores its enum
        /// value, so that value must never be -1.
        /// </summary>
        internal const int NotFound = -1;

        private readonly IEventAggregator _eventAggregator;
        private readonly ISettings _settings;
        private readonly ConcurrentDictionary<CoachingTipTrigger, SubscriptionToken> _presentationSubscriptions;

        public CoachingTipCoordinator(
            IEventAggregator? eventAggregator = null,
            ISettings? settings = null,
            ICoachingTipPresenter? presenter = null
        )
        {
            // dependencies not passed in are taken
            // from the service locator
            _eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            _settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            Presenter = presenter ?? ServiceLocator.Current.GetInstance<ICoachingTipPresenter>();

            // maintain a record of our coaching presentation subscriptions,
            // so that we can unsubscribe them as tips get processed
            _presentationSubscriptions = new ConcurrentDictionary<CoachingTipTrigger, SubscriptionToken>();
        }

        public ICoachingTipPresenter Presenter { get; }

        /// <summary>
        /// Registering the same trigger twice creates two subscriptions, but TryAdd keeps only the
        /// first token, so the second one can't be removed through this dictionary.
        /// </summary>
        public void RegisterForDeferredPublish<T>(
            CoachingTipTrigger trigger
        ) where T : class
        {
            // listen for requests for presentation of a coaching tip with the given id
            var tipSubscription = _eventAggregator
                .GetEvent<CoachingTipTriggeredEvent<T>>()
                .Subscribe(
                    // process all requests on the UI thread
                    // since the Presenter implementation
                    // will generally be UI based
                    tip => ProcessCoachingTipAsync(tip).ToObservable().Subscribe(),
                    ThreadOption.UIThread,
                    // retain references on our subscription
                    // by telling Prism to hold onto strong
                    // references from the caller
                    keepSubscriberReferenceAlive: true,
                    // specify a filter on the subscription
                    // that says we only want this pertain to
                    // the specific tip we targeted
                    filter: (tip) => tip.Trigger == trigger
                );

            // keep track of our subscription by the
            // coaching tip id that it's expected to process
            _presentationSubscriptions.TryAdd(trigger, tipSubscription);
        }

        /// <summary>
        /// The key is the enum name, so renaming a trigger member forgets its acknowledgement.
        /// </summary>
        public void Acknowledge(CoachingTipTrigger trigger)
        {
            _settings.AddOrUpdateValue(
                trigger.ToString(),
                (int)trigger// use enum as an int rather than relying on string name
            );
        }

        /// <summary>
        /// Only whether the key exists matters here, since any stored value other than -1 counts as
        /// acknowledged.
        /// </summary>
        public bool GetHasBeenAcknowledged(CoachingTipTrigger trigger)
        {
            var acknowledged = _settings.GetValueOrDefaultSafely(
                trigger.ToString(),
                defaultValue: NotFound
            );

            return acknowledged != NotFound;
        }

        /// <summary>
        /// Presents a tip unless it has already been acknowledged, then always publishes the
        /// processed event, even for skipped tips.
        /// </summary>
        internal async Task ProcessCoachingTipAsync<T>(
            ICoachingTip<T> coachingTip
        ) where T : class
        {
            // check if this trigger has been previously acknowledged by user,
            // and therefore that it should not be presented
            var hasBeenAcknowledged = GetHasBeenAcknowledged(coachingTip.Trigger);

            if (!hasBeenAcknowledged)
            {
                // we attempt the presentation,
                // and must await the result of the presentation request
                // to determine if the user acknowledged the presentation
                var presentTask = Presenter.PresentAsync(coachingTip);

                // Stays false if presentation throws, and the fault is read from the task
                // afterwards.
                var acknowledged = false;

                try
                {
                    acknowledged = await presentTask;
                }
                catch
                {
                    // don't leave these exceptions
                    // as unobserved
                }

                // if we were to get an exception back from the presentation,
                // we will still count that as having “acknowledged”
                // since we don't want the tip to be shown forever
                if (presentTask.Exception != null || acknowledged)
                {
                    // mark as acknowledged so we don't show it next time
                    var trigger = coachingTip.Trigger;

                    // Tips that replay on demand are never stored as acknowledged and stay
                    // subscribed.
                    if (!coachingTip.ReplayOnDemand)
                    {
                        Acknowledge(trigger);

                        // we can also unsubscribe the deferred presentation subscription as well,
                        // because the coordinator itself is not retaining references to these
                        // subscriptions
                        _presentationSubscriptions.TryRemove(
                            trigger,
                            out var tipSubscription
                        );

                        // If no token was removed, tipSubscription is null here.
                        _eventAggregator
                            .GetEvent<CoachingTipTriggeredEvent<T>>()
                            .Unsubscribe(tipSubscription);
                    }
                }
            }

            // publish an event in case a subscriber wants to
            // defer acting based on having processed a coaching tip
            _eventAggregator
                .GetEvent<CoachingTipProcessedEvent<CoachingTipTrigger>>()
                .Publish(coachingTip.Trigger);
        }
    }
}
