/*
 * Internal contract that asynchronously yields name and hash pairs for playlist thumbnail images.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    internal interface IPlaylistThumbnailHashComputer
    {
        Task<IEnumerable<(string Name, string Hash)>> ComputeHashesForThumbnailImagesAsync();
    }
}
