/*
 * Builds the view model for picking a playlist to add to. The generator resolves its services,
 * fetches the user data folder once and reads the current playlist collection, then passes both to
 * a private view model. That view model loads playlists on first use and lists them
 * alphabetically, below a recent group built from two setting keys. It rebuilds the groups when
 * filtering by name. Every selection, of an existing item or of a newly created playlist, runs
 * through one wrapped delegate that calls the caller's callback, updates the recent names in
 * settings and signals PlaylistSelectionFinished.
 */
using DynamicData;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    public sealed class PlaylistSelectorViewModelGenerator : IPlaylistSelectorViewModelGenerator
    {
        private readonly IUserdataProvider _userdataProvider;
        private readonly ISettings _settings;
        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
        private readonly IConnectableObservable<IFolder> _userdataFolder;

        /// <summary>
        /// Any dependency passed as null is resolved from the service locator, so callers may pass
        /// any subset and the rest come from registered services.
        /// </summary>
        public PlaylistSelectorViewModelGenerator(
            IUserdataProvider? userdataProvider = null,
            ISettings? settings = null,
            IPlaylistViewModelGenerator? playlistViewModelGenerator = null,
            IFileStorage? fileStorage = null
        )
        {
            _userdataProvider = userdataProvider ??
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IUserdataProvider>();
            _settings = settings ??
                CommonServiceLocator.ServiceLocator.Current.GetInstance<ISettings>();
            _playlistViewModelGenerator = playlistViewModelGenerator ??
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IPlaylistViewModelGenerator>();

            fileStorage ??= CommonServiceLocator.ServiceLocator.Current.GetInstance<IFileStorage>();
            // Nothing is fetched here: FromAsync runs only once the replayed stream is connected
            // in CreateAsync, and Replay(1) then keeps the folder for every later subscriber.
            _userdataFolder = Observable
                .FromAsync(() => fileStorage.GetFolder(RenviniaFileStorage.UserDataFolderPath))
                .Replay(1);
        }

        public async Task<IPlaylistSelectorViewModel> CreateAsync(AddToPlaylistDelegate onPlaylistSelected)
        {
            // Starts the folder fetch; while the connection stays open, the replay buffer serves
            // the same folder, so repeated calls reuse it rather than fetching again.
            _userdataFolder.Connect();

            // Takes only the current user data's playlist collection, so later user data changes
            // do not reach a view model that already exists.
            var playlistsManager = await _userdataProvider.Userdata
                .Select(x => x.PlaylistCollection)
                .FirstAsync();

            var settings = _settings;
            var onPlaylistSelectedWrapper = onPlaylistSelected;

            var userdataFolder = await _userdataFolder.FirstAsync();
            var viewModel = new PlaylistSelectorViewModelImpl(
                playlistsManager,
                settings,
                onPlaylistSelectedWrapper,
                userdataFolder,
                _playlistViewModelGenerator
            );

            return viewModel;
        }

        private sealed class PlaylistSelectorViewModelImpl : ReactiveObject, IPlaylistSelectorViewModel
        {
            /// <summary>
            /// Settings keys holding the names of the most recent and second most recent selected
            /// playlists.
            /// </summary>
            private const string RecentPlaylist1SettingKey = "recent_playlist_1";
            private const string RecentPlaylist2SettingKey = "recent_playlist_2";

            // fields
            private readonly IFolder _userdataFolder;
            private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;
            private readonly ISettings _settings;
            private readonly AddToPlaylistDelegate _onPlaylistSelected;
            private readonly IPlaylistsManager _playlistsManager;

            /// <summary>
            /// Null until LoadChildrenAsync first runs; afterwards it holds the playlist snapshot
            /// that every reload and filter reuses.
            /// </summary>
            private IReadOnlyList<IPlaylist>? _existingPlaylists;
            private bool _hasPlaylists;
            private bool _hasNoPlaylists;

            /// <summary>
            /// Emits once per completed selection and is exposed read-only as
            /// PlaylistSelectionFinished.
            /// </summary>
            private readonly Subject<Unit> _playlistSelectedSubject = new Subject<Unit>();

            internal PlaylistSelectorViewModelImpl(
                IPlaylistsManager playlistsManager,
                ISettings settings,
                AddToPlaylistDelegate onPlaylistSelected,
                IFolder userdataFolder,
                IPlaylistViewModelGenerator playlistViewModelGenerator)
            {
                _settings = settings;
                _playlistsManager = playlistsManager;
                _userdataFolder = userdataFolder;
                _playlistViewModelGenerator = playlistViewModelGenerator;
                // Every selection path, including the create-playlist command below, goes through
                // this wrapper: the caller's callback runs first, then the recent names are
                // updated, then PlaylistSelectionFinished emits.
                _onPlaylistSelected = (playlist, position) =>
                {
                    onPlaylistSelected(playlist, position);
                    AddToRecentPlaylists(playlist);
                    _playlistSelectedSubject.OnNext(Unit.Default);
                };

                PlaylistSelectionFinished = _playlistSelectedSubject.AsObservable();

                ChoosePlaylistLabel = AppResources.message_choose_playlist;
                EmptyStateLabel = AppResources.message_no_playlists;
                CancelLabel = AppResources.action_cancel;
                CreatePlaylistLabel = AppResources.action_create_a_playlist;

                // Only emits Unit; it touches neither settings nor the list, leaving the response
                // to subscribers.
                CancelAddToPlaylistCommand = ReactiveCommand.Create(() => Unit.Default);
                // Passes the wrapped delegate, so a playlist created here is recorded as recent
                // and ends the selection just like picking an existing one.
                CreateNewPlaylistCommand = ReactiveCommand.Create(() =>
                {
                    return (ICreatePlaylistViewModel)new CreatePlaylistViewModel(
                        _playlistsManager,
                        playlistViewModelGenerator,
                        _onPlaylistSelected
                    );
                });
                GroupedList = new ObservableCollection<IListGroup<IPlaylistSelectorItemViewModel>>();
            }

            public IObservable<Unit> PlaylistSelectionFinished { get; }

            public string ChoosePlaylistLabel { get; }
            public string EmptyStateLabel { get; }
            public string CancelLabel { get; }
            public string CreatePlaylistLabel { get; }
            public string? SearchHintLabel { get; set; }

            public ObservableCollection<IListGroup<IPlaylistSelectorItemViewModel>> GroupedList { get; set; }

            public ReactiveCommand<Unit, Unit> CancelAddToPlaylistCommand { get; }
            public ReactiveCommand<Unit, ICreatePlaylistViewModel> CreateNewPlaylistCommand { get; }

            public bool HasPlaylists
            {
                get => _hasPlaylists;
                set => this.RaiseAndSetIfChanged(ref _hasPlaylists, value);
            }

            public bool HasNoPlaylists
            {
                get => _hasNoPlaylists;
                set => this.RaiseAndSetIfChanged(ref _hasNoPlaylists, value);
            }

            /// <summary>
            /// Appends groups without clearing GroupedList; FilterListAsync clears it before
            /// calling this for a blank search.
            /// </summary>
            public async Task LoadChildrenAsync()
            {
                // Only the first call queries the manager; later calls reuse the snapshot, so
                // playlists added after that point do not appear.
                if (_existingPlaylists is null)
                {
                    var playlists = await _playlistsManager.Playlists.FirstAsync();
                    _existingPlaylists = playlists.ToList();

                    // HasNoPlaylists is set only here as the inverse, so both flags change
                    // together on the first load.
                    HasPlaylists = _existingPlaylists.Any();
                    HasNoPlaylists = HasPlaylists == false;
                }

                // {count} becomes the total number of loaded playlists; for example, 12 playlists
                // put "12" in place of the placeholder.
                SearchHintLabel = AppResources.search_prompt_playlists.Replace(
                        "{count}",
                        _existingPlaylists.Count.ToString()
                    );

                // Items are sorted by title ignoring case under invariant rules, so "apple" comes
                // before "Banana".
                var playlistVms = _existingPlaylists
                    .Select(playlist => new PlaylistSelectorItemViewModel(
                        playlist,
                        _userdataFolder,
                        _playlistViewModelGenerator,
                        _onPlaylistSelected
                    ))
                    .OrderBy(vm => vm.Title, StringComparer.InvariantCultureIgnoreCase)
                    .Cast<IPlaylistSelectorItemViewModel>()
                    .ToList();

                // A missing key yields an empty string, which can only match an item whose title
                // is empty.
                var firstRecentPlaylistName = _settings.GetValueOrDefaultSafely(
                    RecentPlaylist1SettingKey,
                    string.Empty
                );

                var secondRecentPlaylistName = _settings.GetValueOrDefaultSafely(
                    RecentPlaylist2SettingKey,
                    string.Empty
                );

                // Keeps items whose title equals either recent name and puts the first recent name
                // on top, because true sorts after false and OrderByDescending reverses that. For
                // example, recent 1 "Road" and recent 2 "Jazz" give [Road, Jazz]. These are the
                // same instances as in the full list.
                var recentVms = playlistVms
                    .Where(vm => vm.Title == firstRecentPlaylistName || vm.Title == secondRecentPlaylistName)
                    .OrderByDescending(namedVm => namedVm.Title == firstRecentPlaylistName)
                    .ToList();

                // The recent group appears only when at least one remembered name still matches a
                // loaded playlist.
                if (recentVms.Any())
                {
                    GroupedList.Add(new ListGroup<IPlaylistSelectorItemViewModel>(recentVms)
                    {
                        Title = AppResources.search_suggestions_recent
                    });
                }

                GroupedList.Add(new ListGroup<IPlaylistSelectorItemViewModel>(playlistVms)
                {
                    Title = AppResources.navigation_playlists
                });
            }

            public async Task FilterListAsync(string searchText)
            {
                // Recent items also sit in the full group, so Distinct makes each shared instance
                // get disposed once.
                foreach (var item in GroupedList.SelectMany(group => group).OfType<IDisposable>().Distinct().ToList())
                {
                    item.Dispose();
                }

                GroupedList.Clear();

                if (string.IsNullOrWhiteSpace(searchText))
                {
                    await LoadChildrenAsync();
                    return;
                }

                // A filter run before any load has no snapshot to search, so the list stays empty.
                if (_existingPlaylists == null)
                {
                    return;
                }

                // Each playlist's Name stream is paired with its playlist and merged. Take(Count)
                // ends the merge after as many names as there are playlists, so ToList can emit
                // without waiting for every Name stream to complete. Both sides are upper-cased,
                // so "rock" matches "Rock Classics". Results keep arrival order, not alphabetical
                // order, and no recent group is built.
                var filteredList = await _existingPlaylists
                    .Select(playlist => playlist.Name.Select(name => (playlist, name)))
                    .Merge()
                    .Take(_existingPlaylists.Count)
                    .Where(namedPlaylist => namedPlaylist.name.ToUpper().Contains(searchText.ToUpper()))
                    .Select(namedPlaylist => new PlaylistSelectorItemViewModel(
                        namedPlaylist.playlist,
                        _userdataFolder,
                        _playlistViewModelGenerator,
                        _onPlaylistSelected
                    ))
                    .Cast<IPlaylistSelectorItemViewModel>()
                    .ToList()
                    .FirstAsync();
                {
                    // A search with no matches still adds this group, just empty.
                    var group = new ListGroup<IPlaylistSelectorItemViewModel>(filteredList)
                    {
                        Title = AppResources.navigation_playlists
                    };

                    GroupedList.Add(group);
                }
            }

            /// <summary>
            /// Keeps two recent names, and a new name pushes the old first name into second place.
            /// For example, with "A","B" stored, picking "C" gives "C","A", while picking "A"
            /// changes nothing.
            /// </summary>
            private void AddToRecentPlaylists(IPlaylist playlist)
            {
                var firstPlaylistName = _settings.GetValueOrDefaultSafely(
                  RecentPlaylist1SettingKey,
                  string.Empty
                );

                // Only the first emitted name is used; the subscription is not awaited, so the
                // settings change whenever Name emits, possibly after the selection has finished.
                playlist.Name
                    .Take(1)
                    .Where(name => name != firstPlaylistName)
                    .Do(name =>
                    {
                        _settings.AddOrUpdateValue(RecentPlaylist1SettingKey, name);
                        _settings.AddOrUpdateValue(RecentPlaylist2SettingKey, firstPlaylistName);
                    })
                    .Subscribe();
            }
        }
    }
}
