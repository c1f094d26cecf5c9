using System;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// What a second screen shows: the projected source, the blank state and the watermark, and
    /// whether projection is on.
    /// </summary>
    public interface IProjectionConfiguration
    {
        IObservable<IProjectionMediaSource> SourceChanged { get; }

        IObservable<BlankState> DefaultStateChanged { get; }

        IObservable<IWatermarkContent> WatermarkContentChanged { get; }

        IObservable<string> WatermarkScriptActions { get; }

        IObservable<bool> IsProjectionEnabledChanged { get; }

        void StartProjecting();

        void StopProjecting();
    }
}
