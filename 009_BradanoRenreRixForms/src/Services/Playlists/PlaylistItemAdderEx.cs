/*
 * Convenience overloads that open a readable stream from an IFile or a Xamarin.Essentials
 * FileResult. Each forwards the stream, with the file's path and name, to the adder's stream-based
 * AddIndependentItemAsync.
 */
using System.Threading.Tasks;
using Bradano.RenreRix.Core.IO;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Xamarin.Essentials;

namespace Bradano.RenreRix.Forms.Services.Playlists
{
    public static class PlaylistItemAdderEx
    {
        public static async Task<IPlaylistItem> AddIndependentItemAsync(
            this IPlaylistItemAdder adder,
            IPlaylist destination,
            IFile mediaFile,
            string? title = null,
            uint? position = null
        )
        {
            // The using block disposes the stream only after the inner add has been awaited, so
            // the adder reads it while it is still open.
            using (var stream = await mediaFile.OpenAsync(FileAccess.Read))
            {
                return await adder.AddIndependentItemAsync(
                    destination,
                    stream,
                    mediaFile.Path,
                    mediaFile.Name,
                    title,
                    position
                );
            }
        }

        /// <summary>
        /// Unlike the IFile overload, this one takes no position and always passes null for it.
        /// </summary>
        public static async Task<IPlaylistItem> AddIndependentItemAsync(
            this IPlaylistItemAdder adder,
            IPlaylist destination,
            FileResult result,
            string? title = null
        )
        {
            using (var stream = await result.OpenReadAsync())
            {
                return await adder.AddIndependentItemAsync(
                    destination,
                    stream,
                    result.FullPath,
                    result.FileName,
                    title,
                    null
                );
            }
        }
    }
}
