/*
 * Lists the directory's top-level files on a thread-pool thread, keeps those whose extension is
 * exactly ".jpg" and hashes them concurrently. It returns (name, hash) pairs in listing order, and
 * if any single read fails the whole call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.IO;

namespace Bradano.Meps.RenreRix.Userdata.Schema.Migrations
{
    /// <summary>
    /// Computes SHA-256 hashes of the thumbnail images in the independent media directory.
    /// </summary>
    internal class PlaylistThumbnailHashComputer : IPlaylistThumbnailHashComputer
    {
        private readonly DirectoryInfo _independentMediaDirectory;

        internal PlaylistThumbnailHashComputer(DirectoryInfo independentMediaDirectory)
        {
            // A null directory is rejected here, so the hashing method never has to check for one.
            _independentMediaDirectory = independentMediaDirectory ?? throw new ArgumentNullException(nameof(independentMediaDirectory));
        }

        public async Task<IEnumerable<(string Name, string Hash)>> ComputeHashesForThumbnailImagesAsync()
        {
            return await Task.WhenAll(
                (await Task.Run(() => _independentMediaDirectory.GetFiles()).ConfigureAwait(false))
                .Where(file => file.Extension == ".jpg")
                .Select(async file =>
                {
                    // The await sits inside the using block, so each stream stays open until its
                    // hash finishes and is closed afterwards.
                    using (var stream = file.OpenRead())
                        return (file.Name, await CryptoEx.ComputeSha256HexAsync(stream).ConfigureAwait(false));
                }))
            .ConfigureAwait(false);
        }
    }
}
