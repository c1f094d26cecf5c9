using System;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// The second screen's player: the video or image it shows, or its blank state, and the watermark.
    /// </summary>
    public interface IProjectedPlayer<TVideoSource, TImageSource> : IDisposable
    {
        TVideoSource VideoSource { get; }

        TImageSource ImageSource { get; }

        BlankState DefaultState { get; }

        ProjectionType CurrentlyProjectingType { get; }

        IWatermarkContent WatermarkContent { get; }

        IObservable<string> WatermarkScriptActions { get; }
    }
}
