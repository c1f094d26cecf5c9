/*
 * Adds a playlist item from an IFile or a picked FileResult by opening a read stream and handing
 * it, with the file's path and name, to the adder's stream-based overload.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;
using Xamarin.Essentials;

namespace Bradano.RenreRix.App.Services.Playlists
{
    public static class PlaylistItemAdderEx
    {
        public static async Task<IPlaylistItem> AddIndependentItemAsync(this IPlaylistItemAdder adder, IPlaylist destination, IFile mediaFile, string title = null, uint? position = null)
        {
            // The stream is disposed only after the awaited add finishes, so the adder can read it
            // through.
            using (var stream = await mediaFile.OpenRead())
            {
                return await adder.AddIndependentItemAsync(destination, stream, mediaFile.Path, mediaFile.Name, title, position).ConfigureAwait(true);
            }
        }

        public static async Task<IPlaylistItem> AddIndependentItemAsync(this IPlaylistItemAdder adder, IPlaylist destination, FileResult result, string title = null)
        {
            using (var stream = await result.OpenReadAsync())
            {
                // This overload passes no position.
                return await adder.AddIndependentItemAsync(destination, stream, result.FullPath, result.FileName, title).ConfigureAwait(true);
            }
        }
    }
}
