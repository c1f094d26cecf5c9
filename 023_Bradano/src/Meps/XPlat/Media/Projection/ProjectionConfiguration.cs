using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// The app's one projection configuration. Each observable replays its current value; stopping
    /// projection puts the second screen back to its default state.
    /// </summary>
    public class ProjectionConfiguration : IProjectionConfiguration
    {
        private readonly BehaviorSubject<IProjectionMediaSource> _source = new BehaviorSubject<IProjectionMediaSource>(ProjectionDefaultState.Default);
        private readonly BehaviorSubject<BlankState> _defaultState = new BehaviorSubject<BlankState>(BlankState.Empty);
        private readonly BehaviorSubject<IWatermarkContent> _watermarkContent = new BehaviorSubject<IWatermarkContent>(null);
        private readonly Subject<string> _watermarkScriptActions = new Subject<string>();
        private readonly BehaviorSubject<bool> _isProjectionEnabled = new BehaviorSubject<bool>(false);

        public static ProjectionConfiguration Current { get; } = new ProjectionConfiguration();

        public IObservable<IProjectionMediaSource> SourceChanged => _source.AsObservable();

        public IObservable<BlankState> DefaultStateChanged => _defaultState.AsObservable();

        public IObservable<IWatermarkContent> WatermarkContentChanged => _watermarkContent.AsObservable();

        public IObservable<string> WatermarkScriptActions => _watermarkScriptActions.AsObservable();

        public IObservable<bool> IsProjectionEnabledChanged => _isProjectionEnabled.DistinctUntilChanged();

        public void StartProjecting() => _isProjectionEnabled.OnNext(true);

        public void StopProjecting()
        {
            _isProjectionEnabled.OnNext(false);
            _source.OnNext(ProjectionDefaultState.Default);
        }
    }
}
