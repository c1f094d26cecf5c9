using System;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// A source shown on the second screen, with the id of the projectable it comes from.
    /// </summary>
    public interface IProjectionMediaSource
    {
        object Source { get; }

        Guid ProjectionId { get; }
    }

    public interface IProjectionVideoSource<out TVideoSource> : IProjectionMediaSource
    {
        new TVideoSource Source { get; }
    }

    public interface IProjectionImageSource<out TImageSource> : IProjectionMediaSource
    {
        new TImageSource Source { get; }
    }
}
