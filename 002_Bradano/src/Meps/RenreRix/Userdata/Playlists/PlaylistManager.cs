using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Bradano.Meps.RenreRix.Userdata.Import;
using Bradano.Meps.RenreRix.Userdata.Reactive;
using Bradano.Meps.RenreRix.Userdata.Schema;

namespace Bradano.Meps.RenreRix.Userdata.Playlists
{
    /// <summary>
    /// Keeps a replayed stream of all playlists: the first value is loaded from the database, and
    /// later values are pushed after creates and deletes.
    /// </summary>
    internal sealed class PlaylistManager : IPlaylistsManager
    {
        internal const string DefaultThumbnailImage = "default_thumbnail.png";

        private readonly IPlaylistQueryProvider _queries;
        private readonly IIndependentMediaImporter _independentMediaImporter;
        private readonly DirectoryInfo _userDataDirectory;
        // Replays the latest change: Playlists subscribes to it only once the initial load has
        // completed, and a playlist created in between would otherwise be lost from the list.
        private readonly ISubject<IEnumerable<IPlaylist>> _playlistsSubject = new ReplaySubject<IEnumerable<IPlaylist>>(1);
        private readonly SemaphoreSlim _playlistsUpdateGate = new SemaphoreSlim(1, 1);

        internal PlaylistManager(IPlaylistQueryProvider queries, IIndependentMediaImporter independentMediaImporter, DirectoryInfo independentMediaDirectory)
        {
            _queries = queries;
            _independentMediaImporter = independentMediaImporter;
            _userDataDirectory = independentMediaDirectory;

            // Replay(1) with LazyConnect means the database is queried only when Playlists is
            // first subscribed, and late subscribers get the latest list straight away.
            IObservable<IEnumerable<IPlaylist>> initialValue = Observable.FromAsync(GetAllPlaylistsAsync);
            Playlists = initialValue.Concat(_playlistsSubject).Replay(1).LazyConnect();
        }

        /// <inheritdoc />
        public IObservable<IEnumerable<IPlaylist>> Playlists { get; }

        /// <inheritdoc />
        public async Task<IPlaylist> CreatePlaylistAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("name must not be null or empty.");

            name = name.Trim();

            // Takes the latest list, which also triggers the initial load if nothing has
            // subscribed yet.
            IEnumerable<IPlaylist> currentPlaylists = await Playlists.FirstAsync();

            // Each playlist's current Name is taken and collected, so every playlist's name is
            // checked before a duplicate is rejected.
            IObservable<string[]> playlistNames = Observable.Merge(currentPlaylists.Select(playlist => playlist.Name.Take(1))).ToArray();

            string[] playlistNameValues = await playlistNames.FirstOrDefaultAsync();
            // A duplicate name returns null instead of throwing; callers must handle null both
            // here and when the tag could not be created.
            if (playlistNameValues != null && playlistNameValues.Any(existingName => existingName == name))
                return null;

            TagDto playlistTag = await _queries.CreatePlaylistAsync(name).ConfigureAwait(false);

            if (playlistTag != null)
            {
                var playlist = AttachPlaylist(playlistTag);

                // Publishes the latest list plus the new playlist, so a change pushed in between
                // stays in this update.
                await PublishPlaylistsAsync(playlists => playlists.Concat(new[] { playlist })).ConfigureAwait(false);

                return playlist;
            }

            return null;
        }

        private async Task PublishPlaylistsAsync(Func<IEnumerable<IPlaylist>, IEnumerable<IPlaylist>> update)
        {
            // Updates run one at a time, each on the latest list, so none overwrites another.
            await _playlistsUpdateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                _playlistsSubject.OnNext(update(await Playlists.FirstAsync()).ToList());
            }
            finally
            {
                _playlistsUpdateGate.Release();
            }
        }

        private async Task<List<Playlist>> GetAllPlaylistsAsync()
        {
            return (await _queries.GetAllPlaylistsAsync().ConfigureAwait(false)).Select(AttachPlaylist).ToList();
        }

        private Playlist AttachPlaylist(TagDto playlistTag)
        {
            Playlist playlist = new Playlist(playlistTag, _queries, _independentMediaImporter, _userDataDirectory);

            // On the first Deleted signal, the current list minus this playlist is pushed; Take(1)
            // keeps a repeated signal from removing it again, and the subscription is never
            // disposed.
            Observable.Merge(
                // Filter out this playlist when deleted.
                playlist.Deleted.Select(_ => Observable.FromAsync(() => PublishPlaylistsAsync(currentPlaylists =>
                    currentPlaylists.Except(new[] { playlist })))).Take(1))
                .Subscribe();

            return playlist;
        }
    }
}
