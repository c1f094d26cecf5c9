using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.Player
{
    /// <summary>
    /// State and commands of the trim editor for one media source.
    /// </summary>
    public interface ITrimmerViewModel
    {
        /// <summary>
        /// Signals when trim mode has been exited with a boolean indicating
        /// whether the user accepted the changes.
        /// </summary>
        IObservable<bool> TrimModeExited { get; }
        string MediaSource { get; }
        /// <summary>
        /// StartTime and EndTime are the fixed bounds; the trim times are meant to stay inside
        /// them.
        /// </summary>
        TimeSpan StartTime { get; }
        TimeSpan EndTime { get; }
        TimeSpan TrimStartTime { get; set; }
        TimeSpan TrimEndTime { get; set; }
        /// <summary>
        /// Tells whether the trim times differ from the values first set.
        /// </summary>
        bool HasTrimChanged { get; }
        ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }
        ReactiveCommand<Unit, Unit> TrimAcceptCommand { get; }
        ReactiveCommand<Unit, Unit> TrimCancelCommand { get; }
        ReactiveCommand<Unit, Unit> NotifyLoaded { get; }

        /// <summary>
        /// Ends trim mode, which TrimModeExited then reports.
        /// </summary>
        void Exit();
    }
}
