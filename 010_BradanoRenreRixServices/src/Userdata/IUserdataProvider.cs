/*
 * Exposes the user data store as an observable of IUserdata.
 */
using System;
using Bradano.Meps.RenreRix.Userdata;

namespace Bradano.RenreRix.Services.UserData
{
    public interface IUserdataProvider
    {
        IObservable<IUserdata> Userdata { get; }
    }
}
