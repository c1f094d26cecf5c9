/*
 * Declares an updater that fetches update packages and exposes two Unit observables that act as
 * signals with no payload.
 */
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal interface ICatalogUpdater
    {
        IObservable<Unit> FileSwapStarted { get; }

        IObservable<Unit> Updated { get; }

        /// <summary>
        /// Its results arrive as ICatalogUpdatePackage values. It takes the same addenda and
        /// validator parameters as the loader.
        /// </summary>
        IObservable<ICatalogUpdatePackage> FetchUpdates(
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset);
    }
}
