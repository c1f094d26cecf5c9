/*
 * Observable projection on/off preference with its setter.
 */
using System;

namespace Bradano.RenreRix.Forms.Services.Projection
{
    public interface IProjectionPreferences
    {
        IObservable<bool> ProjectionEnabled { get; }
        void SetProjectionEnabled(bool enabled);
    }
}
