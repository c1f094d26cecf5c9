/*
 * Bundles a revision number with the sequence of command strings it carries.
 */
using System.Collections.Generic;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    record DeltaPackage(int Revision, IEnumerable<string> Commands);
}
