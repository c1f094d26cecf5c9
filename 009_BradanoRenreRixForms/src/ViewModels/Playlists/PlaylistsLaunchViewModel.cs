/*
 * Lists the user's playlists as launch items sorted by title. The list is rebuilt whenever the
 * userdata or its playlist collection emits. One shared, replayed pipeline turns each playlist
 * snapshot plus the userdata folder into item view models. The constructor subscribes to that
 * pipeline to trigger reloads, which also keeps it connected, and LoadChildrenAsync reads its
 * latest value. CreatePlaylistAsync asks the current playlist collection for a new playlist and
 * wraps it in a full playlist view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Core.DependencyInjection;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Services.PageFactory;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public class PlaylistsLaunchViewModel : CollectionViewModelBase<IPlaylistsLaunchItemViewModel>, IPlaylistsLaunchViewModel
    {
        private readonly IUserdataProvider _userdataProvider;
        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
        /// <summary>
        /// The replayed value is a deferred LINQ query. Each enumeration of it constructs fresh
        /// PlaylistsLaunchItemViewModel instances and sorts them again.
        /// </summary>
        private readonly IObservable<IEnumerable<PlaylistsLaunchItemViewModel>> _childViewModels;

        public PlaylistsLaunchViewModel(IUserdataProvider userdataProvider,
                                        IPlaylistViewModelGenerator playlistViewModelGenerator)
        {
            Validation.Requires.NotNull(userdataProvider, nameof(userdataProvider));
            Validation.Requires.NotNull(playlistViewModelGenerator, nameof(playlistViewModelGenerator));

            _userdataProvider = userdataProvider;
            _playlistViewModelGenerator = playlistViewModelGenerator;

            Title = AppResources.navigation_playlists;

            // Merge flattens the playlist streams of every userdata emitted, so an earlier
            // userdata's stream keeps contributing after a newer one arrives. The folder lookup is
            // repeated for every playlist update. Sorting uses a case-insensitive invariant
            // comparer, so "apple" comes before "Banana". Replay(1).RefCount hands late
            // subscribers the last list at once. Updates that arrive while IsLoading is true are
            // skipped by the subscription below; otherwise they set CanLoad and start
            // TryLoadingAsync.
            _childViewModels =
                _userdataProvider.Userdata
                                 .Select(userdata => userdata.PlaylistCollection.Playlists)
                                 .Merge()
                                 .SelectMany(async playlists => (
                                                     Playlists: playlists,
                                                     UserdataFolder: await FileStorage.GetKnownFolderAsync(KnownFolder.Userdata)))
                                 .Select(args =>
                                             args.Playlists.Select(playlist =>
                                                                       new PlaylistsLaunchItemViewModel(playlist,
                                                                                                        args.UserdataFolder,
                                                                                                        playlistViewModelGenerator))
                                                 .OrderBy(playlist => playlist.Title,
                                                          StringComparer.InvariantCultureIgnoreCase))
                                 .Replay(1)
                                 .RefCount();
                                 
            //we're subscribing to ourselves for child view models 
            _childViewModels.Where(_ => !IsLoading)
                            .Do(_ => CanLoad = true)
                            .Select(_ => TryLoadingAsync())
                            .Subscribe()
                            .DisposeWith(Disposables);
            
            // Labels are resolved once from AppResources and never change afterwards.
            EmptyStateLabel = AppResources.message_no_playlists;
            CreatePlaylistLabel = AppResources.action_create_a_playlist_uppercase;
        }

        public string Title { get; }

        public string EmptyStateLabel { get; }

        public string CreatePlaylistLabel { get; }

        /// <summary>
        /// Waits for the userdata stream to emit, then creates the playlist in that userdata's
        /// collection. If the collection returns anything that is not an IPlaylist, such as null,
        /// the task yields null instead of throwing. FirstAsync ends the subscription after the
        /// first result.
        /// </summary>
        public async Task<IPlaylistViewModel> CreatePlaylistAsync(string newPlaylistName)
            => await this._userdataProvider.Userdata
                       .Select(userdata => userdata.PlaylistCollection)
                       .SelectMany(async mgr => (
                                       Playlist: await mgr.CreatePlaylistAsync(newPlaylistName),
                                       Manager: mgr))
                       .Select(async args => args.Playlist is IPlaylist playlist
                                                 ? await _playlistViewModelGenerator.CreatePlaylistViewModelAsync(playlist)
                                                 : default)
                       .Merge().FirstAsync();
                       
        /// <summary>
        /// Returns the replayed latest list at once, or waits until the pipeline produces its first
        /// list.
        /// </summary>
        protected override async Task<IEnumerable<IPlaylistsLaunchItemViewModel>> LoadChildrenAsync()
            => await _childViewModels.FirstAsync();
    }
}
