using System;
using System.Threading.Tasks;
using Bradano.RenreRix.App.ViewModels.Library;

namespace Bradano.RenreRix.App.Services.Coaching
{
    /// <summary>
    /// Decides when coaching tips are shown and records which ones have been acknowledged, keyed by
    /// trigger.
    /// </summary>
    public interface ICoachingTipCoordinator
    {
        ICoachingTipPresenter Presenter { get; }

        /// <summary>
        /// The tip is not shown at this call. It is queued for a later publish, and its payload
        /// type must be a reference type.
        /// </summary>
        void RegisterForDeferredPublish<TPresentationPayload>(CoachingTipTrigger trigger) where TPresentationPayload : class;
        
        void Acknowledge(CoachingTipTrigger trigger);

        bool GetHasBeenAcknowledged(CoachingTipTrigger trigger);

        /// <summary>
        /// The name implies that nothing is shown once the matching tip has been acknowledged.
        /// </summary>
        Task ShowStreamOrDownloadCoachingTipIfNeededAsync(StreamingFrom streamingFrom);
    }

    /// <summary>
    /// Shows a tip. The returned bool reports the outcome of presentation.
    /// </summary>
    public interface ICoachingTipPresenter
    {
        Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip) where T : class;

        /// <summary>
        /// Raised as a tip is shown, with the tip as its arguments, before its texts are read, so
        /// a listener may fill in its bar's texts.
        /// </summary>
        event EventHandler Presented;
    }

    /// <summary>
    /// A tip whatever its payload: its trigger and, for a tip of several slides, the bar of
    /// buttons they are stepped through by (a ButtonPayload), else null.
    /// </summary>
    public interface ICoachingTip
    {
        CoachingTipTrigger Trigger { get; }

        object BarPayload { get; }
    }

    public interface ICoachingTip<T> : ICoachingTip
    {

        T PresentationPayload { get; }

        /// <summary>
        /// When true, the tip may be shown again when the user requests it, as the UserIn...
        /// triggers do.
        /// </summary>
        bool ReplayOnDemand { get; }
    }
}
