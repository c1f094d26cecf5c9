/*
 * Publishes the projection on/off setting as an observable, changed through SetProjectionEnabled.
 */
using System;

namespace Bradano.RenreRix.App.Services.Projection
{
    public interface IProjectionPreferences
    {
        IObservable<bool> ProjectionEnabled { get; }

        void SetProjectionEnabled(bool enabled);
    }
}
