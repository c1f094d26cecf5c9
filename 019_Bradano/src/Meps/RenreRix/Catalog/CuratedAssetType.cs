/*
 * Assigns fixed numeric ids to the three curated asset groups that ICuratedAssets exposes as
 * separate lists.
 */
using Bradano.Meps.RenreRix.Catalog.Lifecycle;

using static Bradano.Meps.RenreRix.Catalog.Lifecycle.CatalogUpdateError;

namespace Bradano.Meps.RenreRix.Catalog
{
    internal static class CuratedAssetType
    {
        internal const uint LifeAndMinistry = 0U;
        internal const uint BradanoStudy = 1U;
        internal const uint TeachingToolbox = 2U;
    }
}
