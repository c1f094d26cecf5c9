/*
 * Represents one publication type within one language and exposes its publications as a shared,
 * cached observable. The publication list is queried again whenever the provider stream yields a
 * new non-null provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog
{
    internal sealed class PublicationTypeSet : IPublicationTypeSet
    {
        internal PublicationTypeSet(
            uint publicationTypeId,
            uint mepsLanguageId,
            Uri imageAssetsRoot,
            IObservable<ICatalogQueryProvider> queryProvider)
        {
            Id = publicationTypeId;

            // AutoConnect(1) delays the query until the first subscriber; later subscribers get
            // the last list from Replay(1) instead of starting another query.
            Publications = queryProvider
                .WhereNotNull()
                .Select(queries => queries
                    .GetPublications(publicationTypeId, mepsLanguageId)
                    .Select(pubDto => new CatalogPublication(pubDto, imageAssetsRoot, queryProvider))
                    .ToList())
                .Replay(1)
                .AutoConnect(1);
        }

        public uint Id { get; }

        public IObservable<IEnumerable<ICatalogPublication>> Publications { get; }
    }
}
