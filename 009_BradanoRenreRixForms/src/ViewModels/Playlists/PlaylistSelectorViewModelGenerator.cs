/*
 * Builds the view model behind a "choose a playlist" popup. The generator takes its services from
 * the caller or, when they are null, from the service locator. It waits for the current playlist
 * collection and the userdata folder, then creates the nested implementation. That implementation
 * loads the playlists once and shows a recently-used group above an alphabetical group, rebuilding
 * the groups when a search is run. When a playlist is chosen, it calls the caller's delegate,
 * records the name in two settings slots, then signals PlaylistSelectionFinished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Rg.Plugins.Popup.Services;
using Splat;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Evolution;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Util;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    public sealed class PlaylistSelectorViewModelGenerator : IPlaylistSelectorViewModelGenerator
    {
        private readonly IUserdataProvider _userdataProvider;

        private readonly ISettings _settings;

        private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;

        /// <summary>
        /// Replayed folder lookup: it runs once after the first Connect, and every later subscriber
        /// receives the cached folder.
        /// </summary>
        private readonly IConnectableObservable<IFolder> _userdataFolder;

        public PlaylistSelectorViewModelGenerator(
            IUserdataProvider userdataProvider = null,
            ISettings settings = null,
            IPlaylistViewModelGenerator playlistViewModelGenerator = null)
        {
            _userdataProvider = userdataProvider ?? ServiceLocator.Current.GetInstance<IUserdataProvider>();
            _settings = settings ?? ServiceLocator.Current.GetInstance<ISettings>();
            _playlistViewModelGenerator = playlistViewModelGenerator ?? ServiceLocator.Current.GetInstance<IPlaylistViewModelGenerator>();

            // FromAsync does not start the lookup here; nothing runs until Connect is called in
            // CreateAsync.
            _userdataFolder = Observable.FromAsync(() => FileStorage.GetKnownFolderAsync(KnownFolder.Userdata)).Replay(1);
        }

        public async Task<IPlaylistSelectorViewModel> CreateAsync(AddToPlaylistDelegate onPlaylistSelected)
        {
            // Connecting starts the lookup; without it the await on the folder below would never
            // complete.
            _userdataFolder.Connect();

            // Uses only the first userdata value, so the view model is bound to the playlist
            // collection current at this moment.
            var playlistsManager = await _userdataProvider.Userdata.Select(x => x.PlaylistCollection).FirstAsync();
            var settings = _settings;
            var addToPlaylist = onPlaylistSelected;
            var userdataFolder = await _userdataFolder.FirstAsync();

            return new PlaylistSelectorViewModelImpl(playlistsManager, settings, addToPlaylist, userdataFolder, _playlistViewModelGenerator);
        }

        private sealed class PlaylistSelectorViewModelImpl :
            ReactiveObject,
            IPlaylistSelectorViewModel
        {
            /// <summary>
            /// Settings keys for the two most recently chosen playlist names; slot 1 holds the
            /// newest.
            /// </summary>
            private const string RecentPlaylist1SettingKey = "recent_playlist_1";

            private const string RecentPlaylist2SettingKey = "recent_playlist_2";

            private readonly IFolder _userdataFolder;

            private readonly IPlaylistViewModelGenerator _playlistViewModelGenerator;

            private readonly ISettings _settings;

            private readonly AddToPlaylistDelegate _onPlaylistSelected;

            private readonly IPlaylistsManager _playlistsManager;

            /// <summary>
            /// Stays null until the first LoadChildrenAsync, which fills it once; FilterListAsync
            /// relies on it already being filled.
            /// </summary>
            private IReadOnlyList<IPlaylist> _existingPlaylists;

            private bool _hasPlaylists;

            private bool _hasNoPlaylists;

            /// <summary>
            /// Fires once per selection made through the wrapped delegate; cancelling does not fire
            /// it.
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

                // Wraps the caller's delegate in a fixed order: add the item, update the recent
                // names, then signal. Listeners to PlaylistSelectionFinished therefore see the
                // settings already updated.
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

                // Cancel only removes the top popup and does not raise PlaylistSelectionFinished.
                CancelAddToPlaylistCommand = new Command(async () => await PopupNavigation.Instance.PopAsync());

                // Each run creates a new CreatePlaylistViewModel and hands it the wrapped
                // delegate, not the raw one. Any selection it reports goes through the same
                // recent-list and signalling steps.
                CreateNewPlaylistCommand =
                    ReactiveCommand.Create(() =>
                        new CreatePlaylistViewModel(_playlistsManager, playlistViewModelGenerator, _onPlaylistSelected));

                GroupedList = new ObservableCollection<ListGroup<IPlaylistSelectorItemViewModel>>();
            }

            public IObservable<Unit> PlaylistSelectionFinished { get; }

            public string ChoosePlaylistLabel { get; }

            public string EmptyStateLabel { get; }

            public string CancelLabel { get; }

            public string CreatePlaylistLabel { get; }

            public string SearchHintLabel { get; set; }

            public ObservableCollection<ListGroup<IPlaylistSelectorItemViewModel>> GroupedList { get; set; }

            public ICommand CancelAddToPlaylistCommand { get; }

            public ReactiveCommand<Unit, CreatePlaylistViewModel> CreateNewPlaylistCommand { get; }

            /// <summary>
            /// HasPlaylists and HasNoPlaylists are set together in LoadChildrenAsync, so they are
            /// always opposites after a load.
            /// </summary>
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

            public async Task LoadChildrenAsync()
            {
                // The playlist snapshot is taken only on the first call. Later calls, such as
                // clearing a search, reuse it, so playlists added afterwards are not shown.
                if (_existingPlaylists == null)
                {
                    var playlists = await _playlistsManager.Playlists.FirstAsync();
                    _existingPlaylists = playlists.ToList();
                    HasPlaylists = _existingPlaylists.Any();
                    HasNoPlaylists = !HasPlaylists;
                }

                // Fills the {count} placeholder with the total number of playlists; with 5
                // playlists, "{count}" becomes "5".
                SearchHintLabel = AppResources.search_prompt_playlists.Replace("{count}", _existingPlaylists.Count.ToString());

                // Builds a fresh item view model per playlist, sorted by title ignoring case.
                var playlistViewModels = _existingPlaylists
                    .Select(playlist => new PlaylistSelectorItemViewModel(playlist, _userdataFolder, _playlistViewModelGenerator, _onPlaylistSelected))
                    .OrderBy(vm => vm.Title, StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                //'Recently Used' group - the two last chosen playlists, most recent first
                var firstRecentPlaylistName = _settings.GetValueOrDefaultSafely(RecentPlaylist1SettingKey, string.Empty);
                var secondRecentPlaylistName = _settings.GetValueOrDefaultSafely(RecentPlaylist2SettingKey, string.Empty);

                // Matches recent names by exact title. OrderByDescending on the bool puts the
                // slot-1 match before the slot-2 match; with slots "Jazz" and "Rock" the group is
                // [Jazz, Rock].
                var recentlyUsed = playlistViewModels
                    .Where(vm => vm.Title == firstRecentPlaylistName || vm.Title == secondRecentPlaylistName)
                    .OrderByDescending(namedVm => namedVm.Title == firstRecentPlaylistName)
                    .ToList();

                // The recently-used group is added only when at least one stored name matches a
                // loaded playlist.
                if (recentlyUsed.Any())
                {
                    // The same item instances also appear in the full group below, so one item can
                    // sit in two groups.
                    GroupedList.Add(new ListGroup<IPlaylistSelectorItemViewModel>(recentlyUsed) { Title = AppResources.search_suggestions_recent });
                }

                var playlistsGroup = new ListGroup<IPlaylistSelectorItemViewModel>(playlistViewModels) { Title = AppResources.navigation_playlists };
                GroupedList.Add(playlistsGroup);
            }

            public async Task FilterListAsync(string searchText)
            {
                // Distinct prevents disposing an item twice when it appears in both groups. ToList
                // copies the items before GroupedList is cleared.
                foreach (var item in GroupedList.SelectMany(group => group).OfType<IDisposable>().Distinct().ToList())
                {
                    item.Dispose();
                }

                GroupedList.Clear();

                // A blank or whitespace search restores the full grouped view, including the
                // recent group.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    await LoadChildrenAsync();
                    return;
                }

                // Merges every playlist's Name stream. Take(count) ends the merged stream after
                // one name per playlist, letting ToList complete. Matching ignores case by
                // upper-casing both sides. Results keep arrival order, are not sorted, and get no
                // recent group.
                var playlistViewModels = await
                      _existingPlaylists
                        .Select(playlist => playlist.Name.Select(name => (playlist: playlist, name: name)))
                        .Merge()
                        .Take(_existingPlaylists.Count)
                        .Where(namedPlaylist => namedPlaylist.name.ToUpper().Contains(searchText.ToUpper()))
                        .Select(namedPlaylist => new PlaylistSelectorItemViewModel(namedPlaylist.playlist, _userdataFolder, _playlistViewModelGenerator, _onPlaylistSelected))
                        .ToList()
                        .FirstAsync();

                var playlistsGroup = new ListGroup<IPlaylistSelectorItemViewModel>(playlistViewModels) { Title = AppResources.navigation_playlists };
                GroupedList.Add(playlistsGroup);
            }

            /// <summary>
            /// Shifts the recent names: the chosen name goes into slot 1 and the old slot 1 moves
            /// into slot 2. With [A, B], picking C gives [C, A] and picking B gives [B, A]. Picking
            /// A changes nothing because of the Where below.
            /// </summary>
            private void AddToRecentPlaylists(IPlaylist playlist)
            {
                var firstPlaylistName = _settings.GetValueOrDefaultSafely(RecentPlaylist1SettingKey, string.Empty);

                // Only the first emitted name is used. The subscription is fire-and-forget, so the
                // settings update as soon as the name arrives.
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
