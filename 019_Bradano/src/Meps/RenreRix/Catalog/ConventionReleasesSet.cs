/*
 * Exposes, for one language, the list of convention release days and the releases grouped by day.
 * Both are recomputed whenever a non-null query provider arrives and are replayed to late
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog {

    internal class ConventionReleasesSet : IConventionReleasesSet {

        internal ConventionReleasesSet(System.Uri imageAssetsRoot, uint galrinixLanguageId, IObservable<ICatalogQueryProvider> queryProvider) {
            Days = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetConventionReleaseDays(galrinixLanguageId))
                .Replay(1)
                .AutoConnect();

            // The grouping and the dictionary are built eagerly. The Select inside each group is
            // lazy, so every enumeration of a day's releases creates new CatalogPublication
            // objects that share this provider stream.
            ReleasesByDay = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetConventionReleases(galrinixLanguageId)
                                          .GroupBy(dto => dto.ConventionReleaseDayNumber)
                                          .ToDictionary(pubDto => pubDto.Key,
                                                        pubDto => pubDto.Select(d => new CatalogPublication(d, imageAssetsRoot, queryProvider)).Cast<ICatalogPublication>()))
                .Replay(1)
                .AutoConnect();
        }

        public IObservable<IEnumerable<uint>> Days { get; }

        public IObservable<IReadOnlyDictionary<uint, IEnumerable<ICatalogPublication>>> ReleasesByDay { get; }

    }

}
