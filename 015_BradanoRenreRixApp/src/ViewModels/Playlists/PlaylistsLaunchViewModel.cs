/*
 * Builds the playlists launch page. A shared stream turns each playlist list from user data into
 * item view models sorted by title, ignoring case. A new list that arrives while no load is
 * running marks the page loadable and starts a reload. CreatePlaylistAsync creates a playlist
 * through the first available collection and wraps it in a view model.
 */
using Bradano.RenreRix.IO;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <summary>
    /// <see cref="IPlaylistsLaunchViewModel"/>
    /// </summary>
    public class PlaylistsLaunchViewModel : CollectionViewModelBase<IPlaylistsLaunchItemViewModel>, IPlaylistsLaunchViewModel
    {
        private readonly IUserdataProvider _userdataProvider;
        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
        /// <summary>
        /// Replay(1).RefCount() shares one upstream subscription and replays the latest list to
        /// late subscribers.
        /// </summary>
        private readonly IObservable<IEnumerable<PlaylistsLaunchItemViewModel>> _childViewModels;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistsLaunchViewModel"/> class.
        /// </summary>
        public PlaylistsLaunchViewModel(IUserdataProvider userdataProvider, IPlaylistViewModelGenerator playlistViewModelGenerator, IFileStorage fileStorage)
        {
            _userdataProvider = userdataProvider ?? throw new ArgumentNullException(nameof(userdataProvider));
            _playlistViewModelGenerator = playlistViewModelGenerator ?? throw new ArgumentNullException(nameof(playlistViewModelGenerator));
            _ = fileStorage ?? throw new ArgumentNullException(nameof(fileStorage));

            Title = AppResources.navigation_playlists;

            // The user data folder is fetched again for each list. Because OrderBy is deferred,
            // the item view models are created each time the result is enumerated, not when the
            // list arrives.
            _childViewModels = _userdataProvider.Userdata
                .Select(userdata => userdata.PlaylistCollection.Playlists)    // Playlists within userdata expressed as an observable sequence
                .Merge()                                                      // Flattened
                .Select(async playlists => (playlists, await fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath)))
                .Merge()
                .Select(args =>                                               // Playlist view models ordered by title
                    args.playlists.Select(playlist => new PlaylistsLaunchItemViewModel(playlist, args.Item2, playlistViewModelGenerator))
                        .OrderBy(playlist => playlist.Title, StringComparer.InvariantCultureIgnoreCase))
                .Replay(1)
                .RefCount();

            // Disposing with the base Disposables keeps the shared stream connected for the page's
            // lifetime. Lists that arrive during a load are dropped, not queued.
            _childViewModels.Where(_ => !IsLoading)
                .Do(_ => CanLoad = true)                                   // Set a flag to permit data loads when user re-enters the page.
                .Select(_ => TryLoadingAsync())                            // Attempt the first load upon subscription
                .Subscribe()
                .DisposeWith(Disposables);

            EmptyStateLabel = AppResources.message_no_playlists;
            CreatePlaylistLabel = AppResources.action_create_a_playlist_uppercase;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        public string CreatePlaylistLabel { get; }

        public async Task<IPlaylistViewModel> CreatePlaylistAsync(string newPlaylistName)
        {
            // If Userdata completes without emitting, FirstAsync fails with
            // InvalidOperationException, which surfaces from this await.
            var result = await _userdataProvider.Userdata
                .Select(userdata => userdata.PlaylistCollection)
                .Select(async mgr => (await mgr.CreatePlaylistAsync(newPlaylistName), mgr))
                .Merge()
                .Select(async args =>
                {
                    var (playlist, _) = args;

                    // A null playlist from the collection gives a null view model instead of an
                    // exception.
                    return playlist != null
                        ? await _playlistViewModelGenerator.CreatePlaylistViewModelAsync(playlist)
                        : null;
                })
                .Merge()
                .FirstAsync();

            return result;
        }

        /// <summary>
        /// Returns the replayed latest list at once if one exists; otherwise it waits for the first
        /// list.
        /// </summary>
        protected override async Task<IEnumerable<IPlaylistsLaunchItemViewModel>> LoadChildrenAsync() => await _childViewModels.FirstAsync();
    }
}
