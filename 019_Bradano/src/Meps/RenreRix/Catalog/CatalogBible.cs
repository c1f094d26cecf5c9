/*
 * Pairs a Bible's publication wrapper with a replayed set of book numbers it contains, both
 * derived from the same record and provider stream.
 */
using Bradano.Meps.RenreRix.Catalog.Query;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog
{
    internal sealed class CatalogBible : ICatalogBible
    {
        public CatalogBible( Publication_PublicationAssetDto pubDto, Uri imageAssetsRoot,
                             IObservable<ICatalogQueryProvider> queries )
        {
            Publication = new CatalogPublication( pubDto, imageAssetsRoot, queries );
            // The book set is queried on first subscription and re-queried whenever a new non-null
            // provider arrives.
            AvailableBookNumbers = queries.WhereNotNull().Select( a => a.GetAvailableBibleBooks( pubDto ) ).Replay(1).AutoConnect(1);
        }

        public IObservable<ISet<uint>> AvailableBookNumbers { get; }
        public ICatalogPublication Publication { get; }
    }
}
