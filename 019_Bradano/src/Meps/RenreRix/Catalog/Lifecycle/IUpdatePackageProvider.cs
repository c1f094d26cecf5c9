/*
 * Declares two ways to build an ICatalogUpdatePackage. One uses catalog info alone; the other also
 * uses the current revision and DeltaRevision entries keyed by int.
 */
using System.Collections.Generic;

using Bradano.Meps.RenreRix.Catalog.Query;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal interface IUpdatePackageProvider
    {
        ICatalogUpdatePackage CreatePackageWithKeyframe(
            CatalogInfo catalogInfo,
            string baseUri,
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset);

        /// <summary>
        /// Only this variant also receives the current revision and an ICatalogQueryProvider over
        /// the existing catalog.
        /// </summary>
        ICatalogUpdatePackage CreatePackageWithDeltas(
            int currentRevision,
            CatalogInfo catalogInfo,
            IReadOnlyDictionary<int, DeltaRevision> deltaInfo,
            string baseUri,
            ICatalogQueryProvider queries,
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset);
    }
}
