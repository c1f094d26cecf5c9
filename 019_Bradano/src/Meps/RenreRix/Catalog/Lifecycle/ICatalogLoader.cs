/*
 * Declares a single operation that produces an ICatalog asynchronously, delivered through an
 * IObservable rather than returned directly.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal interface ICatalogLoader
    {
        /// <summary>
        /// It takes both a remote Uri and a local directory, along with the addenda and a
        /// ValidateAsset delegate for zipped assets.
        /// </summary>
        IObservable<ICatalog> LoadCatalog(
            Uri remoteLocation,
            DirectoryInfo localLocation,
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset);
    }
}
