/*
 * Presents one playlist as an ordered list of item view models that is kept in step with the
 * playlist's stored items, and drives playback, import and per-item actions. The constructor
 * builds reactive pipelines over one shared item stream. Each new list is compared with the
 * previous one to find inserted, removed and moved items. Inserted items are loaded into
 * PlaylistItemInfo records and placed at their positions in both _itemInfo and ChildViewModels,
 * which keep matching order. User drags become reorder requests on the model, publication register
 * and unregister events reload the affected items, and imports show a placeholder row until the
 * add finishes. LoadItem links each loaded item's requests back to this view model and ties those
 * subscriptions to the item's own Disposables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Bradano.RenreRix.Core.Helpers;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Player;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.IO;
using DynamicData;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Disposables;
using Bradano.RenreRix.Services.Gatekeeper;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.App.ViewModels.Playlists
{
    /// <summary>
    /// Keeps two parallel lists: _itemInfo holds the loaded records and ChildViewModels holds what
    /// the view shows. Placeholder rows for imports in progress are added only to ChildViewModels.
    /// </summary>
    public class PlaylistViewModel : CollectionViewModelBase<IPlaylistItemViewModel>, IPlaylistViewModel
    {
        private readonly Subject<IPlaylistSelectorViewModel> _showPlaylistSelectorSubject = new Subject<IPlaylistSelectorViewModel>();
        private readonly Subject<NavigateToPlaylistPlayerArgs> _navigateSubject = new Subject<NavigateToPlaylistPlayerArgs>();
        private readonly Subject<Unit> _exitSubject = new Subject<Unit>();
        /// <summary>
        /// Kept in playlist order by the insert, remove, move and reload pipelines, all of which
        /// write it on the main thread.
        /// </summary>
        private readonly List<PlaylistItemInfo> _itemInfo = new List<PlaylistItemInfo>();
        private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
        private readonly IPlayerViewModelGenerator _playerGenerator;
        private readonly IPlaylist _playlist;
        private readonly IPlaylistItemAdder _playlistItemAdder;
        private readonly IFolder _userdataFolder;
        /// <summary>
        /// Set by PlayAll or OnShuffleClicked, each of which replaces any earlier task.
        /// TakePendingPlayerAsync hands it out once.
        /// </summary>
        private Task<NavigateToPlaylistPlayerArgs> _pendingPlayer;
        /// <summary>
        /// Set by ReplaceAllCommand, cleared by AddToPlaylistCommand, and taken by the first import
        /// that succeeds.
        /// </summary>
        private IReadOnlyList<IPlaylistItem> _itemsToReplace;
        
        public PlaylistViewModel
        (
            IPlaylist playlist,
            IFolder userdataFolder,
            IPlaylistItemInfoLoader infoLoader,
            IPlaylistItemAdder playlistItemAdder,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPublicationCollection publicationCollection,
            IBackupRestoreService backupRestoreService,
            IPlayerViewModelGenerator playerGenerator
        )
        {
            _playlist = playlist;
            _playlistItemAdder = playlistItemAdder;
            _playlistSelectorGenerator = playlistSelectorGenerator;
            _playerGenerator = playerGenerator;
            _userdataFolder = userdataFolder;

            PlayItem = _navigateSubject.AsObservable();
            Exit = _exitSubject.AsObservable();
            ShowPlaylistSelector = _showPlaylistSelectorSubject.AsObservable();
            RenameItem = new Interaction<string, string>();
            // Navigates as soon as the player is built, through PlayAllAsync. PlayAll below only
            // stores the task for TakePendingPlayerAsync.
            PlayPlaylist = ReactiveCommand.CreateFromTask<bool>(shuffle => PlayAllAsync(shuffle));
            PlayAll = ReactiveCommand.CreateFromTask(async () =>
            {
                // Assigned before the await, so a caller of TakePendingPlayerAsync receives the
                // in-flight task even while the player is still being built.
                _pendingPlayer = CreatePlayerAsync(false);
                await _pendingPlayer;
            });
            Inform = new Interaction<InformDialog, Unit>();
            Prompt = new Interaction<PromptDialog, PromptOption>();
            // Adding keeps the items; replacing marks them to go once the first new item is in.
            AddToPlaylistCommand = ReactiveCommand.Create(() => { _itemsToReplace = null; });
            // The snapshot is taken when the command runs, so items imported after this point are
            // not in it and are not deleted.
            ReplaceAllCommand = ReactiveCommand.Create(() => { _itemsToReplace = _itemInfo.Select(info => info.Model).ToList(); });

            Title = string.Empty;
            Summary = string.Empty;
            EmptyStateLabel = AppResources.message_no_playlist_items;
            LearnMoreLabel = AppResources.action_learn_more;
            AddToPlaylistLabel = AppResources.action_add_to_playlist;
            PlayAllLabel = AppResources.action_play_all;
            ShuffleLabel = AppResources.action_shuffle;

            LearnMore = ReactiveCommand.Create(() => Unit.Default);

            _playlist.Name
                .Do(name => Title = name)
                .Subscribe()
                .DisposeWith(Disposables);

            // A null path gives a null CoverImage. Otherwise the path is resolved to a file in the
            // userdata folder, and that file's Path is shown.
            _playlist.CoverImagePath
                .SelectMany(async update => update != null ? await userdataFolder.GetFile(update) : null)
                .Do(img => CoverImage = img != null ? img.Path : null)
                .Subscribe()
                .DisposeWith(Disposables);

            // Any userdata change reported by the backup and restore service emits Exit.
            backupRestoreService
                .UserdataChanged
                .Subscribe(_ => _exitSubject.OnNext(Unit.Default))
                .DisposeWith(Disposables);

            // Publish shares one subscription to PlaylistItems among the three diff pipelines
            // below. Nothing flows until Connect is called after all of them are attached, so each
            // one sees the same first list.
            var itemInfoViewModelCache = _playlist.PlaylistItems.Publish();
            
            // Set while this code inserts into ChildViewModels itself, so the drag-reorder
            // pipeline ignores those Add events.
            var ignoreCollectionInsertEvents = false;

            // Loads each record one after another, because Concat subscribes to the next load only
            // after the previous one completes. It runs LoadItem on each record and then emits a
            // single list sorted by position in ascending order.
            IObservable<IEnumerable<(PlaylistItemInfo, int)>> LoadPositionedItems(IEnumerable<(IPlaylistItem, int)> positionedItems) =>
                positionedItems
                    .ToList()
                    .Select(item => infoLoader
                        .CreateItemViewModelInfoAsync(_playlist, item.Item1)
                        .ToObservable()
                        .Select(itemInfo => (LoadItem(itemInfo), item.Item2)))
                    .Concat()
                    .ToList()
                    .Select(items => items.OrderBy(item => item.Item2));

            // Inserted means present in the current list but not in the previous one, paired with
            // its index in the current list. The first list is compared with an empty seed, so
            // every initial item counts as inserted. Empty differences are dropped.
            var playlistItemsInserted =
                itemInfoViewModelCache
                    .Select(items => items.ToList())
                    .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => current
                        .Where(item => !previous.Contains(item))
                        .Select(item => (item, current.IndexOf(item))))
                    .Where(items => items.Any())
                    // One change's items are inserted before the next change's, whose positions count them.
                    .Select(positionedItems => LoadPositionedItems(positionedItems))
                    .Concat()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(newPositionedItems =>
                    {
                        // Raised for the whole batch so that CollectionChangedEvents raised by
                        // these Inserts are not taken as user moves.
                        ignoreCollectionInsertEvents = true;

                        // Ascending order lets each insert land correctly. For example, [A,B]
                        // becomes [A,X,B,Y]: X goes in at 1, giving [A,X,B], and then Y goes in at
                        // 3, giving [A,X,B,Y].
                        foreach (var (itemInfo, position) in newPositionedItems)
                        {
                            _itemInfo.Insert(position, itemInfo);
                            ChildViewModels.Insert(position, itemInfo.PlaylistItemViewModel);
                        }

                        ignoreCollectionInsertEvents = false;
                    });

            // Removed means present in the previous list but not in the current one. SelectMany
            // emits removed items one at a time, so the summary is updated after each removal.
            var playlistItemsRemoved =
                itemInfoViewModelCache
                    .Select(items => items.ToList())
                    .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => previous
                        .Where(item => !current.Contains(item))
                        .ToList())
                    .SelectMany(removedItems => removedItems)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(removedItem =>
                    {
                        // The record is removed from both lists, and the using block disposes it
                        // when done.
                        using (var oldInfo = _itemInfo.Find(item => item.Model == removedItem))
                        {
                            _itemInfo.Remove(oldInfo);
                            ChildViewModels.Remove(
                                ChildViewModels.First(item => item == oldInfo.PlaylistItemViewModel));
                        }
                    });

            // Only lists whose count did not change are treated as reorders. For example, [A,B,C]
            // becoming [B,A,C] yields (B,0) and (A,1), while C keeps its slot and is skipped.
            itemInfoViewModelCache
                .Select(items => items.ToList())
                .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => (previous, current))
                .Where(update => update.previous.Count == update.current.Count)
                .Select(update => update.current
                    .Where(item =>
                        update.previous.Contains(item) &&
                        update.previous.IndexOf(item) != update.current.IndexOf(item))
                    .Select(item => (item, update.current.IndexOf(item)))
                    .ToList())
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(updates =>
                {
                    // Copied first, so each lookup sees the records as they were before the slots
                    // are overwritten. Only _itemInfo is rewritten here; ChildViewModels is left
                    // as it is.
                    var playlistItemInfo = _itemInfo.ToList();

                    foreach (var (item, position) in updates)
                    {
                        var itemInfo = playlistItemInfo.First(info => info.Model == item);

                        _itemInfo[position] = itemInfo;
                    }
                })
                .DisposeWith(Disposables);

            // The summary's count and total duration are recomputed after every insert batch and
            // after every single removal.
            playlistItemsInserted
                .Select(_ => Unit.Default)
                .Merge(playlistItemsRemoved.Select(_ => Unit.Default))
                .Do(_ =>
                {
                    UpdateSummary();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // Starts the shared PlaylistItems subscription once all pipelines above are
            // subscribed.
            itemInfoViewModelCache.Connect().DisposeWith(Disposables);

            // Reorder an item to its new position...
            CollectionChangedEvents
                .Where(change => !ignoreCollectionInsertEvents && 
                    (change.Action == NotifyCollectionChangedAction.Add || 
                        change.Action == NotifyCollectionChangedAction.Move))
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(change =>
                {
                    // Throttle acts only on the last Add or Move in a 500 ms quiet period. Only
                    // the first new item of that change is looked up. Placeholder rows have no
                    // record, so they produce null and are dropped.
                    var playlistItem = _itemInfo.FirstOrDefault(info => info.PlaylistItemViewModel == change.NewItems[0])?.Model;

                    if (playlistItem == null)
                    {
                        // The cast gives both returns the same nullable tuple type, which
                        // OfNonnullType then filters.
                        return (ValueTuple<IPlaylistItem, int>?) null;
                    }

                    // NewStartingIndex is matched against each reorder option's Position. When no
                    // option matches, the option is null and the ?. skips SelectAsync.
                    return (playlistItem, change.NewStartingIndex);
                })
                .OfNonnullType()
                .SelectMany(change => change.Item1
                    .GetReorderOptionsAsync()
                    .ToObservable()
                    .Select(options => options
                        .FirstOrDefault(option =>
                            option.Position == change.Item2)))
                .Select(reorderOption => reorderOption?.SelectAsync())
                .Subscribe()
                .DisposeWith(Disposables);

            // Reload items when their publication is added or removed...
            Observable
                .Merge
                (
                    publicationCollection.PublicationUnregistered, publicationCollection
                        .PublicationRegistered
                        .Select(card => card.PublicationKey)
                )
                .SelectMany(pubKey => _playlist
                    .LocationMap
                    .Select(map => map
                        .ItemsByPublication
                        .Where(entry => entry.Key.ToPublicationKey().Equals(pubKey))
                        .SelectMany(entry => entry.Value)))
                .Select(updatedItems => _itemInfo
                    .Where(info => updatedItems.Contains(info.Model))
                    .Select(info => (info.Model, _itemInfo.IndexOf(info)))
                    .ToList())
                .SelectMany(positionedItems => LoadPositionedItems(positionedItems))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(updates =>
                {
                    // Items of the changed publication were found through LocationMap, and their
                    // current indexes were captured before reloading. Each reloaded record is
                    // swapped into the same slot in both lists.
                    foreach (var (itemInfo, position) in updates)
                    {
                        using (var existingInfo = _itemInfo[position])
                        {
                            // The old record is disposed only after the new one has taken its
                            // place in _itemInfo.
                            _itemInfo.Replace(existingInfo, itemInfo);
                        }

                        ChildViewModels[position] = itemInfo.PlaylistItemViewModel;
                    }
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // Opens the payload stream, starts adding it as an independent item, shows a
            // placeholder row while the add runs, and emits true when an item came back.
            ImportItem = ReactiveCommand.CreateFromObservable<PlaylistItemImport, bool>(payload =>
            {
                // The placeholder is appended to the end of ChildViewModels on the main thread. It
                // is removed when the add emits its first value. Catch turns a failure into a
                // value, so the row is removed on error as well.
                void InsertPendingImportItem(string title, long size, IObservable<IPlaylistItem> importOperation)
                {
                    Observable
                        .Return(new PendingImportItemViewModel(title, size))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Do(pendingItem => ChildViewModels.Add(pendingItem))
                        .SelectMany(pendingItem => importOperation
                            .Take(1)
                            .Catch(Observable.Return<IPlaylistItem>(null))
                            .Select(_ => pendingItem))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(pendingItem => ChildViewModels.Remove(pendingItem));
                }

                return payload
                    .Open()
                    .ToObservable()
                    .SelectMany(stream =>
                    {
                        var importOperation = _playlistItemAdder
                            .AddIndependentItemAsync
                            (
                                _playlist,
                                stream,
                                payload.Path,
                                payload.Filename,
                                payload.PlaylistItemTitle
                            )
                            .ToObservable();

                        // Task.ToObservable wraps the already started add, so this subscription
                        // and the returned observable share the one add. The stream length becomes
                        // the placeholder's size label.
                        InsertPendingImportItem(payload.Filename, stream.Length, importOperation);

                        return importOperation;
                    })
                    .Select(importedItem => importedItem != null)
                    .SelectMany(async imported =>
                    {
                        // The items a replace marked are deleted once, after the first import.
                        var replaced = imported ? System.Threading.Interlocked.Exchange(ref _itemsToReplace, null) : null;
                        // Exchange lets only the first successful import take the marked list. For
                        // example, after replacing [A,B] and importing three files, the first
                        // success deletes A and B, and the next two imports delete nothing.
                        foreach (var item in replaced ?? Array.Empty<IPlaylistItem>())
                        {
                            await item.DeleteAsync();
                        }

                        // Failed imports return false and leave any marked items in place.
                        return imported;
                    });
            });
        }

        public IObservable<NavigateToPlaylistPlayerArgs> PlayItem { get; }
        
        public IObservable<Unit> Exit { get; }
        
        public IObservable<IPlaylistSelectorViewModel> ShowPlaylistSelector { get; }

        public Interaction<string, string> RenameItem { get; }

        /// <summary>
        /// Follows the playlist's Name stream.
        /// </summary>
        [Reactive]
        public string Title { get; private set; }

        /// <summary>
        /// Rebuilt by UpdateSummary.
        /// </summary>
        [Reactive]
        public string Summary { get; private set; }

        public string EmptyStateLabel { get; }

        public string LearnMoreLabel { get; }
        
        public string AddToPlaylistLabel { get; }

        public string PlayAllLabel { get; }

        public string ShuffleLabel { get; }

        public ReactiveCommand<Unit, Unit> LearnMore { get; }

        public ReactiveCommand<bool, Unit> PlayPlaylist { get; }

        public ReactiveCommand<PlaylistItemImport, bool> ImportItem { get; }
        
        /// <summary>
        /// Absolute file path of the cover, or null when there is no cover.
        /// </summary>
        [Reactive]
        public string CoverImage { get; private set; }

        public Interaction<InformDialog, Unit> Inform { get; }

        public Interaction<PromptDialog, PromptOption> Prompt { get; }

        public ReactiveCommand<Unit, Unit> PlayAll { get; }

        /// <summary>
        /// A gate offers its prompt once, so each read makes a new one.
        /// </summary>
        public IConditionalExecutor OfflineModeGate =>
            ConditionalExecutor.CreateOverridable(
                GatekeeperClientExtensions.GatekeeperAsync(null),
                new Dictionary<string, Func<Task<bool>>> { ["offline_mode_gate_locked"] = () => this.StreamingOff() });

        public ReactiveCommand<Unit, Unit> AddToPlaylistCommand { get; }

        public ReactiveCommand<Unit, Unit> ReplaceAllCommand { get; }

        /// <summary>
        /// Only stores the shuffled player task and does not navigate. Any earlier pending task is
        /// replaced.
        /// </summary>
        public void OnShuffleClicked() => _pendingPlayer = CreatePlayerAsync(true);

        /// <summary>
        /// The player readied last, once: null when none was readied or there was nothing to play.
        /// </summary>
        public Task<NavigateToPlaylistPlayerArgs> TakePendingPlayerAsync() =>
            System.Threading.Interlocked.Exchange(ref _pendingPlayer, null) ?? Task.FromResult<NavigateToPlaylistPlayerArgs>(null);

        /// <summary>
        /// A locked gate that the user does not open leaves the command unrun.
        /// </summary>
        public Task InvokeCommandWithGate(ReactiveCommand<Unit, Unit> command, IConditionalExecutor gate) =>
            gate.GetResultOrDefaultAsync(async () => await command.Execute());

        /// <summary>
        /// Reads the current cover path once and resolves it the same way as the constructor's
        /// pipeline does. A missing file gives null.
        /// </summary>
        public async Task UpdateArtworkAsync()
        {
            var path = await _playlist.CoverImagePath.FirstAsync();
            CoverImage = path != null ? (await _userdataFolder.GetFile(path))?.Path : null;
        }

        /// <summary>
        /// Any rename result other than Success returns false.
        /// </summary>
        public async Task<bool> RenamePlaylistAsync(string newTitle)
        {
            var result = await _playlist.RenameAsync(newTitle);
            return result == RenameResult.Success;
        }

        public Task DeletePlaylistAsync()
        {
            return _playlist.DeleteAsync();
        }

        protected override Task<IEnumerable<IPlaylistItemViewModel>> LoadChildrenAsync()
        {
            // No need to fetch children here, since playlist items come from the DB, and we load them
            // when we initialize the playlist...
            return Task.FromResult(ChildViewModels.AsEnumerable());
        }

        /// <summary>
        /// Sums the durations of every loaded item and fills the {count} and {number} placeholders
        /// after removing zero-width spaces. Math.Round rounds halves to even, and adding 0.01
        /// moves exact halves up: 2.5 minutes becomes 2.51 and then 3, not 2. For durations of
        /// 1:30, 2:00 and 0:20 the total is 3.83 minutes, which shows as 4.
        /// </summary>
        private void UpdateSummary()
        {
            var totalDurationMinutes = _itemInfo
                .Select(info => info.PlaylistItemViewModel)
                .Aggregate(TimeSpan.Zero, (total, p) => p.Duration + total)
                .TotalMinutes;
            Summary = (AppResources.label_playlist_items + " • " +
                       AppResources.label_playlist_duration)
                .Replace("\u200B", string.Empty)
                .Replace("{count}", _itemInfo.Count.ToString())
                .Replace("{number}", Math.Round(totalDurationMinutes + 0.01).ToString());
        }

        /// <summary>
        /// A null result means there was nothing to play, so no navigation is emitted.
        /// </summary>
        private async Task PlayAllAsync(bool shuffle)
        {
            var args = await CreatePlayerAsync(shuffle);
            if (args != null)
            {
                _navigateSubject.OnNext(args);
            }
        }

        private async Task<NavigateToPlaylistPlayerArgs> CreatePlayerAsync(bool shuffle)
        {
            // With shuffle, each record gets a random sort key from a new Guid. Without it,
            // records follow their index in ChildViewModels, which is the order on screen.
            var playablePlaylistItems = _itemInfo.OrderBy(info => shuffle ? Guid.NewGuid().GetHashCode() : ChildViewModels.IndexOf(info.PlaylistItemViewModel))
                .Select(info => info.PlaylistPlayerItem)
                .ToList();

            // A player is made only if the list is not empty and the first item resolves to a
            // player item. Playback always starts at index 0.
            if (playablePlaylistItems.Any())
            {
                // Only the first item's player item is checked before the whole list is handed to
                // the player.
                var item = await playablePlaylistItems[0].PlayerItem.FirstAsync();

                if (item != null && item.PlayerItem != null)
                {
                    return (new NavigateToPlaylistPlayerArgs
                                (
                                    _playerGenerator
                                        .CreateForPlaylist(playablePlaylistItems 
                                                            ,shuffle ? PlayMode.Shuffle : PlayMode.Default 
                                                            ,0
                                        ),
                                    false
                                )
                        );
                }
            }

            return null;
        }

        /// <summary>
        /// Waits for the first non-null player item. A missing or non-video source returns a
        /// one-element list of the unchanged model. A video source is ungrouped by the model.
        /// Take(1) ends the work after one result.
        /// </summary>
        private IObservable<IReadOnlyList<IPlaylistItem>> UngroupPlaylistItem(PlaylistItemInfo info)
        {
            return info.PlaylistPlayerItem
                .PlayerItem
                .WhereNotNull()
                .Select(item => item.PlayerItem.Source)
                .SelectMany(async source =>
                {
                    if (source == null || source.MediaType != MediaSourceType.Video)
                    {
                        return new List<IPlaylistItem> {info.Model};
                    }

                    return await info.Model.UngroupInstalledItemAsync(_playlist, source.ToVideoSource());
                })
                .Take(1);
        }

        /// <summary>
        /// Reads the current item list once and inserts the player item just after this one. For
        /// example, an item at index 2 is duplicated to position 3.
        /// </summary>
        private IObservable<Unit> DuplicateItem(PlaylistItemInfo info)
        {
            return
                _playlist.PlaylistItems
                    .Take(1)
                    .SelectMany(items => info.PlaylistPlayerItem.PlayerItem.WhereNotNull().Take(1).Select(item => (item, items.IndexOf(info.Model))))
                    .Do(entry => entry.item.AddToPlaylist(_playlist, (uint) (entry.Item2 + 1)))
                    .Select(_ => Unit.Default);
        }

        /// <summary>
        /// The selector's children are loaded before it is emitted, so the view receives a filled
        /// list. The local AddToPlaylist is the callback the selector invokes with the chosen
        /// playlist and position.
        /// </summary>
        private async Task CopyItemToPlaylistAsync(PlaylistItemInfo info)
        {
            var selectorVm = await _playlistSelectorGenerator.CreateAsync(AddToPlaylist);
            await selectorVm.LoadChildrenAsync();

            _showPlaylistSelectorSubject.OnNext(selectorVm);

            void AddToPlaylist(IPlaylist playlist, uint? position) =>
                info.PlaylistPlayerItem
                    .PlayerItem
                    .WhereNotNull()
                    .Take(1)
                    .Subscribe(playerItem => playerItem.AddToPlaylist(playlist, position));
        }

        /// <summary>
        /// Links one record's streams and interactions to this view model and stores every
        /// subscription in info.Disposables. Returns the same record.
        /// </summary>
        private PlaylistItemInfo LoadItem(PlaylistItemInfo info)
        {
            var playlistItem = info.Model;

            info.PlaylistItemViewModel.
                ObservableForProperty(x => x.Duration)
                .Do(_ => UpdateSummary())
                .Subscribe()
                .DisposeWith(info.Disposables);

            // Skip(1) ignores the trim value present at load time, so a thumbnail is made only for
            // later trim changes. The frame is taken at ClipStartTime plus the new trim, and only
            // for video sources.
            playlistItem.StartTrimOffset
                .Skip(1)
                .SelectMany(newTrim =>
                    info.PlaylistPlayerItem.PlayerItem.Select(item => 
                        (offset: info.PlaylistItemViewModel.ClipStartTime + (newTrim ?? TimeSpan.Zero), 
                        source: item.PlayerItem.Source)))
                .Where(trimPackage => trimPackage.source?.MediaType == MediaSourceType.Video)
                .Select(trimPackage => trimPackage.source.ToVideoSource().CreateThumbnailAsync(trimPackage.offset, 445, 250, 80))
                .Merge()
                .Select(async thumbnail =>
                {
                    // The thumbnail stream is disposed after it has been saved as a JPEG.
                    using (thumbnail)
                    {
                        await playlistItem.SetThumbnailAsync(new Thumbnail(thumbnail, "image/jpeg"));
                    }
                })
                .Subscribe()
                .DisposeWith(info.Disposables);

            // Navigate to player...
            info.PlaylistItemViewModel.NavigateRequested
                .Do(showInTrim =>
                {
                    // The index is read when the request arrives. The player is built over every
                    // record in _itemInfo order and starts at that index, and showInTrim is passed
                    // through unchanged.
                    var position = _itemInfo.IndexOf(info);

                    _navigateSubject
                        .OnNext(new NavigateToPlaylistPlayerArgs
                        (
                            _playerGenerator
                                .CreateForPlaylist(_itemInfo
                                    .Select(item => item.PlaylistPlayerItem)
                                    .ToList(),
                                    PlayMode.Default,
                                    position),
                            showInTrim
                        ));
                    })
                    .Subscribe()
                    .DisposeWith(info.Disposables);

            // Interactions...
            info.PlaylistPlayerItem.Inform.RegisterHandler(async interaction =>
            {
                // Forwards the player item's dialogs to the item's view model, which the view
                // handles, and returns the answer.
                var result = await info.PlaylistItemViewModel.Inform.Handle(interaction.Input);
                interaction.SetOutput(result);
            })
            .DisposeWith(info.Disposables);

            info.PlaylistPlayerItem.Prompt.RegisterHandler(async interaction =>
            {
                var result = await info.PlaylistItemViewModel.Prompt.Handle(interaction.Input);
                interaction.SetOutput(result);
            })
            .DisposeWith(info.Disposables);

            // Select starts the copy task without waiting for it, so each request begins its own
            // selector flow.
            info.PlaylistItemViewModel.AddToPlaylistRequested
                .Select(_ => CopyItemToPlaylistAsync(info))
                .Subscribe()
                .DisposeWith(info.Disposables);

            info.PlaylistItemViewModel.DuplicateRequested
                .SelectMany(_ => DuplicateItem(info))
                .Subscribe()
                .DisposeWith(info.Disposables);

            // Merge subscribes to each ungroup observable so that it runs; the results are not
            // used here.
            info.PlaylistItemViewModel.UngroupRequested
                .Select(_ => UngroupPlaylistItem(info))
                .Merge()
                .Subscribe()
                .DisposeWith(info.Disposables);

            // Asks this view model's RenameItem interaction, passing the item's current title, and
            // returns the answer to the item.
            info.PlaylistItemViewModel.Rename.RegisterHandler(async interaction =>
            {
                var result = await RenameItem.Handle(info.PlaylistItemViewModel.Title);
                interaction.SetOutput(result);
            })
            .DisposeWith(info.Disposables);

            return info;
        }

        /// <summary>
        /// Placeholder row for an import in progress. Its request streams never emit, its texts are
        /// empty apart from the title and the size label, and Select and Trim do nothing.
        /// </summary>
        private sealed class PendingImportItemViewModel : ReactiveObject, IPlaylistItemViewModel
        {
            public PendingImportItemViewModel(string title, long size)
            {
                Title = title;
                PublicationSubtitle = FileSize.GetLabel(size);
            }

            public bool IsPendingImport { get; } = true;

            public Interaction<string, string> Rename { get; } = new Interaction<string, string>();

            public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

            public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

            public IObservable<Unit> AddToPlaylistRequested { get; } = Observable.Never<Unit>();

            public IObservable<Unit> DuplicateRequested { get; } = Observable.Never<Unit>();

            public IObservable<Unit> UngroupRequested { get; } = Observable.Never<Unit>();

            public IObservable<bool> NavigateRequested { get; } = Observable.Never<bool>();

            public string Title { get; }

            public string RegularGroupingSubtitle { get; } = string.Empty;

            public string CompactGroupingSubtitle { get; } = string.Empty;

            public string EndActionLabel { get; } = string.Empty;

            public string PublicationSubtitle { get; }

            public string Source { get; } = string.Empty;

            public bool DownsampleToViewSize { get; }

            public string Thumbnail { get; } = string.Empty;

            public bool ShowDuration { get; }

            public bool IsGrouped { get; }

            public TimeSpan ClipStartTime { get; }

            public TimeSpan Duration { get; }

            public TimeSpan BaseDuration { get; }

            public TimeSpan StartTrimOffset { get; }

            public TimeSpan EndTrimOffset { get; }

            public bool IsTrimmed { get; }

            public PlaylistItemEndAction EndAction { get; set; }

            public void Select()
            {
            }

            public void Trim(TimeSpan? startOffset, TimeSpan? endOffset)
            {
            }

            public ReactiveCommand<Unit, App.Interaction.ISimpleOptionMenuViewModel> ShowMoreMenu { get; }
        }
    }
}
