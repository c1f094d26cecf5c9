/*
 * Holds a download size in bytes and a creation time, compared by value.
 */
using System;

namespace Bradano.Meps.RenreRix.Catalog
{
    public record DeltaInfo(ulong DownloadSizeBytes,DateTimeOffset CreationDate) { }

}
