using System;
using System.IO;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.Playlists
{
    /// <summary>
    /// A file picked to be added to a playlist; a null PlaylistItemTitle takes the title from the
    /// file.
    /// </summary>
    public sealed class PlaylistItemImport
    {
        private readonly Func<Task<Stream>> _open;

        public PlaylistItemImport(Func<Task<Stream>> open, string path, string filename, string playlistItemTitle)
        {
            _open = open;
            Path = path;
            Filename = filename;
            PlaylistItemTitle = playlistItemTitle;
        }

        public string Path { get; }

        public string Filename { get; }

        public string PlaylistItemTitle { get; }

        public Task<Stream> Open() => _open();
    }
}
