using ReactiveUI;
using System;
using System.Reactive;

namespace Bradano.RenreRix.App.Player
{
    public interface ITrimmerViewModel
    {
        IObservable<bool> TrimModeExited { get; }
        string MediaSource { get; }
        TimeSpan StartTime { get; }
        TimeSpan EndTime { get; }
        TimeSpan TrimStartTime { get; set; }
        TimeSpan TrimEndTime { get; set; }
        bool HasTrimChanged { get; }
        ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }
        ReactiveCommand<Unit, Unit> TrimAcceptCommand { get; }
        ReactiveCommand<Unit, Unit> TrimCancelCommand { get; }
        ReactiveCommand<Unit, Unit> NotifyLoaded { get; }

        void Exit();
    }
}
