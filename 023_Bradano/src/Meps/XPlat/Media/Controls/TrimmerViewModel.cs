using System;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// State of the Trimmer. The offsets are the trim handles' times, measured from StartTime, so
    /// they run from zero to Duration.
    /// </summary>
    public class TrimmerViewModel : ReactiveObject, ITrimmer
    {
        public TrimmerViewModel()
        {
            SourceStateChanged = this.WhenAnyValue(q => q.SourceState);
            StartOffsetChanged = this.ObservableForProperty(q => q.StartOffset).Select(q => q.Value);
            EndOffsetChanged = this.ObservableForProperty(q => q.EndOffset).Select(q => q.Value);
        }

        [Reactive]
        public VideoSource Source { get; set; }

        [Reactive]
        public TimeSpan StartTime { get; set; }

        [Reactive]
        public TimeSpan EndTime { get; set; }

        [Reactive]
        public TimeSpan StartOffset { get; set; }

        [Reactive]
        public TimeSpan EndOffset { get; set; }

        [Reactive]
        public TimeSpan Position { get; set; }

        [Reactive]
        public SourceState SourceState { get; set; }

        public TimeSpan Duration => EndTime - StartTime;

        public IObservable<SourceState> SourceStateChanged { get; }

        public IObservable<TimeSpan> StartOffsetChanged { get; }

        public IObservable<TimeSpan> EndOffsetChanged { get; }

        public void Reload() => SourceState = SourceState.Reloading;
    }
}
