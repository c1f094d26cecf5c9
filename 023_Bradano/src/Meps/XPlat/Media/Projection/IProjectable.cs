using System;
using System.Reactive;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// A view model whose content can be shown on a second screen; it asks for the projection to be
    /// brought up to date.
    /// </summary>
    public interface IProjectable
    {
        IObservable<Unit> ProjectionUpdateRequested { get; }

        Guid ProjectionId { get; }
    }
}
