/*
 * Exposes IMepsUnit as an observable, beside a parameterless MarkForUpdate call.
 */
using System;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Services.MepsUnit
{
    public interface IMepsUnitProvider
    {
        void MarkForUpdate();

        IObservable<IMepsUnit> MepsUnit { get; }
    }
}
