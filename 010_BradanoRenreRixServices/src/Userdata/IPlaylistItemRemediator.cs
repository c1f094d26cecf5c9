/*
 * Declares a synchronous NeedsRemediation check and three RemediateAsync overloads. Each overload
 * takes the playlist and the item plus a publication, a Bible or media files, and returns a
 * playlist item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.Services.UserData
{
    public interface IPlaylistItemRemediator
    {
        bool NeedsRemediation(IPlaylistItem playlistItem);

        Task<IPlaylistItem> RemediateAsync(IPlaylist playlist, IPlaylistItem playlistItem, IPublication publication);

        Task<IPlaylistItem> RemediateAsync(IPlaylist playlist, IPlaylistItem playlistItem, IBible bible);

        Task<IPlaylistItem> RemediateAsync(IPlaylist playlist, IPlaylistItem playlistItem, IEnumerable<IMediaFile> mediaFiles);
    }
}
