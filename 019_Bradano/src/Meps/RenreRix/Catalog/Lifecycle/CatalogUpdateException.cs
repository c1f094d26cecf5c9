/*
 * Update failure carrying a CatalogUpdateError code; the message names the failed step, e.g.
 * "Catalog update failed while applying delta. Error: DeltaFailed".
 */
using System;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    public sealed class CatalogUpdateException : Exception
    {
        public CatalogUpdateException(CatalogUpdateError error, string erroredWhile, Exception innerException = null) 
            : base($"Catalog update failed while {erroredWhile}. Error: {error}", innerException) =>
            this.Error = error;

        public CatalogUpdateError Error {get;}
    }
}
