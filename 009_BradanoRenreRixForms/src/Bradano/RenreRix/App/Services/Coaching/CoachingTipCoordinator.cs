/*
 * Decides whether a coaching tip should be shown, and records that it was by keeping one integer
 * per trigger in the settings store, under the trigger's name. Triggers registered with
 * RegisterForDeferredPublish are listened for on the event aggregator. Each matching event runs
 * ProcessCoachingTipAsync on a background thread, which asks the presenter to show the tip,
 * acknowledges it, drops the subscription and then publishes a processed event. The
 * stream-or-download tips skip the event path: a counter kept per source in settings is raised on
 * each call until it reaches the threshold, after which the tip is presented directly and
 * acknowledged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Plugins;
using CommonServiceLocator;
using Bradano.RenreRix.Core.Settings;
using Prism.Events;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Bradano.RenreRix.App.ViewModels.Library;

using CoachingTipSubscriptionEntry = System.Collections.Generic.KeyValuePair<Bradano.RenreRix.App.Services.Coaching.CoachingTipTrigger, Prism.Events.SubscriptionToken>;

namespace Bradano.RenreRix.App.Services.Coaching
{
    public class CoachingTipCoordinator : ICoachingTipCoordinator
    {
        /// <summary>
        /// Sentinel for a trigger with no stored setting; any other stored value marks the tip as
        /// acknowledged.
        /// </summary>
        internal const int NotFound = -1;
        internal const string NumTimesUserHasStreamedGridSettingKey = "num_times_user_has_streamed_grid";
        internal const string NumTimesUserHasStreamedMediaCategoriesSettingKey = "num_times_user_has_streamed_media_categories";
        /// <summary>
        /// Compared with the stored counter: calls that see counts 0, 1 and 2 only raise it, and
        /// the fourth call, seeing 3, presents the tip.
        /// </summary>
        internal const int NumAllowedStreamAttemptsWithoutDisplayingMenuBeforeShowingCoachingTip = 3;

        // The tips the app registers for deferred publishing, by the payload they carry: the
        // empty playlist's "learn more" tip, the video player's three tips, the publication type
        // tip; and the onboarding tip.
        public static readonly CoachingTipTrigger PlaylistButtonTriggeredTip = CoachingTipTrigger.UserInEmptyPlaylistRequestsCoachingTip;
        public static readonly CoachingTipTrigger PlaylistsUpdatedTip = CoachingTipTrigger.UserInVideoPlayerRequestsCoaching;
        public static readonly CoachingTipTrigger MenuPlaylistButtonTriggeredTip = CoachingTipTrigger.AutoFirstByTypeNavigation;
        public static readonly CoachingTipTrigger OnboardingComplete = CoachingTipTrigger.AutoOnboarding;

        private readonly IEventAggregator _eventAggregator;
        private readonly ISettings _settings;
        /// <summary>
        /// Holds the token for each trigger so that a tip that has been shown can remove its own
        /// listener; it is concurrent because the events are handled on background threads.
        /// </summary>
        private readonly ConcurrentDictionary<CoachingTipTrigger, SubscriptionToken> _presentationSubscriptions;

        public CoachingTipCoordinator(
            IEventAggregator eventAggregator = null,
            ISettings settings = null,
            ICoachingTipPresenter presenter = null
        )
        {
            // Each dependency passed as null is resolved from the service locator, so the locator
            // must be set up before the constructor is called without arguments.
            this._eventAggregator = eventAggregator ?? ServiceLocator.Current.GetInstance<IEventAggregator>();
            this._settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            this._presentationSubscriptions = new ConcurrentDictionary<CoachingTipTrigger, SubscriptionToken>();

            this.Presenter = presenter ?? ServiceLocator.Current.GetInstance<ICoachingTipPresenter>();
        }

        public ICoachingTipPresenter Presenter { get; }

        public void RegisterForDeferredPublish<T>(CoachingTipTrigger trigger) where T : class
        {
            // The filter passes only events whose trigger matches, so several triggers can share
            // one event type T. The handler is held strongly until it is unsubscribed. Processing
            // is started and not awaited, so the publisher does not wait for presentation.
            var subscriptionToken = this._eventAggregator
                .GetEvent<CoachingTipTriggeredEvent<T>>()
                .Subscribe(
                    tip => { this.ProcessCoachingTipAsync(tip).ToObservable().Subscribe(); },
                    ThreadOption.BackgroundThread,
                    true,
                    tip => tip.Trigger == trigger
                );
            // TryAdd keeps the existing token if the trigger is already in the dictionary.
            this._presentationSubscriptions.TryAdd(trigger, subscriptionToken);
        }

        internal async Task ProcessCoachingTipAsync<T>(ICoachingTip<T> coachingTip) where T : class
        {
            var trigger = coachingTip.Trigger;
            // Triggers that are already acknowledged skip presentation but still go on to publish
            // the processed event.
            if (this._settings.GetValueOrDefaultSafely(trigger.ToString(), NotFound) == NotFound)
            {
                var presentTask = this.Presenter.PresentAsync(coachingTip);
                var hasBeenPresented = false;
                // An exception from the presenter is caught here; the fault is read from
                // presentTask below.
                try
                {
                    hasBeenPresented = await presentTask;
                }
                catch
                {
                }

                // A faulted presentation counts as done, so the tip is not retried. Tips with
                // ReplayOnDemand stay subscribed and unacknowledged, so they can be shown again.
                if ((presentTask.Exception != null || hasBeenPresented) && !coachingTip.ReplayOnDemand)
                {
                    this.Acknowledge(trigger);
                    this._presentationSubscriptions.TryRemove(trigger, out SubscriptionToken subscriptionToken);
                    this._eventAggregator.GetEvent<CoachingTipTriggeredEvent<T>>().Unsubscribe(subscriptionToken);
                }
            }

            // Published on every call, whether the tip was shown, skipped or failed.
            this._eventAggregator.GetEvent<CoachingTipProcessedEvent<CoachingTipTrigger>>().Publish(coachingTip.Trigger);
        }

        public void Acknowledge(CoachingTipTrigger trigger)
        {
            // Stores the trigger's numeric value as the marker; only whether it differs from
            // NotFound is read back.
            this._settings.AddOrUpdateValue(trigger.ToString(), (int)trigger);
        }

        public bool GetHasBeenAcknowledged(CoachingTipTrigger trigger)
        {
            int result = this._settings.GetValueOrDefaultSafely(trigger.ToString(), NotFound);
            return result != NotFound;
        }

        public async Task ShowStreamOrDownloadCoachingTipIfNeededAsync(StreamingFrom streamingFrom)
        {
            // Each source has its own trigger and its own counter key, so grid tips and
            // media-category tips are counted and acknowledged separately.
            CoachingTipTrigger trigger = streamingFrom == StreamingFrom.MediaCategories ? CoachingTipTrigger.AutoStreamOrDownloadFromMediaCategories : CoachingTipTrigger.AutoStreamOrDownloadFromGrid;
            string numTimesSettingKey = streamingFrom == StreamingFrom.MediaCategories ? NumTimesUserHasStreamedMediaCategoriesSettingKey : NumTimesUserHasStreamedGridSettingKey;
            if (this.GetHasBeenAcknowledged(trigger))
            {
                return;
            }

            var numTimes = this._settings.GetValueOrDefaultSafely(numTimesSettingKey, 0);
            if (numTimes >= NumAllowedStreamAttemptsWithoutDisplayingMenuBeforeShowingCoachingTip)
            {
                var payload = new CoachingTipPresentationPayloadLottie(
                    string.Empty,
                    streamingFrom == StreamingFrom.MediaCategories ?  Strings.AppResources.message_whatsnew_stream_video : Strings.AppResources.message_whatsnew_tap_longpress,
                    streamingFrom == StreamingFrom.MediaCategories ? "coaching_tip_media.json" : "coaching_tip_grid.json"
                );

                var coachingTip = new CoachingTip<CoachingTipPresentationPayloadLottie>(trigger, presentationPayload: payload);
                // The tip is acknowledged after presenting whatever the presenter returns. If the
                // presenter throws, the exception propagates and the counter stays at the
                // threshold, so the next call tries again.
                await this.Presenter.PresentAsync(coachingTip);
                this.Acknowledge(trigger);
            }
            else
            {
                // The counter only grows in this branch, so it stops at the threshold.
                this._settings.AddOrUpdateValue(numTimesSettingKey, numTimes + 1);
            }
        }
    }
}
