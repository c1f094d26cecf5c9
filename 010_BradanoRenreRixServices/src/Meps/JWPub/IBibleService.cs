/*
 * Tracks the current Bible. Its key is read synchronously, the Bible loads asynchronously, and
 * changes arrive through CurrentBibleChangeEvents.
 */
using System;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Services.Meps.JWPub
{
    public interface IBibleService
    {
        Task<IBible> GetCurrentBibleAsync();

        IPublicationKey CurrentBiblePubKey { get; }

        IObservable<CurrentBibleChangeEvent> CurrentBibleChangeEvents { get; }

        Task<bool> IsAnyBibleInstalledAsync();

        Task<bool> SetCurrentBibleAsync(IPublicationKey pubKey);
    }
}
