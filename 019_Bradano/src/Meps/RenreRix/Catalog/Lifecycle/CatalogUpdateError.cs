/*
 * Declares the error categories carried by CatalogUpdateException when a catalog update fails.
 * Also declares the delegate signature that builds a catalog updater from a root URI, a local
 * folder and a stream of query providers.
 */
using System;
using System.IO;

using Bradano.Meps.RenreRix.Catalog.Query;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal delegate ICatalogUpdater CatalogUpdaterProvider(Uri catalogRootUri,
                                                             DirectoryInfo catalogDirectory,
                                                             IObservable<ICatalogQueryProvider> currentQueryProvider);

    public enum CatalogUpdateError
    {
        ResolveUrlFailed = 0,

        KeyframeDownloadFailed,

        KeyframeProcessFailed,

        DeltaFailed,

        /// <summary>
        /// KeyframeUpdate uses this when the zip download throws InvalidSignatureException.
        /// </summary>
        InvalidSignature,

        /// <summary>
        /// Reported when applying addenda to a freshly swapped keyframe database throws.
        /// </summary>
        AddendaDidNotApply,

        Unknown,
    }
}
