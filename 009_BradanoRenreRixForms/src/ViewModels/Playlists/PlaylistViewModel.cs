/*
 * Presents one playlist as a list of item view models and keeps that list in step with the
 * playlist's item stream. Each emission of the playlist's items is compared with the previous one
 * to find added, removed and moved items. Added items are loaded through the info loader, wired up
 * by LoadItem, and then inserted into both _itemInfo and ChildViewModels at the same index.
 * Reorders made in the UI flow the other way: collection Add and Move events are throttled and
 * turned into a reorder option on the model. Playback, duplication, copying, ungrouping and
 * renaming requests from items are routed through subjects and interactions exposed to the view.
 * File imports show a placeholder row until the import finishes.
 */
using DynamicData;
using FFImageLoading.Cache;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Validation;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Reactive;
using Bradano.RenreRix.Forms.ImageLoading;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.Forms.Services.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.UserData;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.RenreRix.Userdata.Operations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.RenreRix.Core.Helpers;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace Bradano.RenreRix.Forms.ViewModels.Playlists
{
    /// <summary>
    /// ChildViewModels comes from the base class. LoadChildrenAsync hands that same collection
    /// back, so the list is filled only by the subscriptions built in the constructor.
    /// </summary>
    public class PlaylistViewModel : CollectionViewModelBase<IPlaylistItemViewModel>, IPlaylistViewModel, IImageLoadable, INavigateTo<NavigateToPlaylistPlayerArgs>, IEnableLogger
    {
        private readonly IConnectivity _connectivity;
        private readonly IEventAggregator _eventAggregator;
        private readonly IPlaylistSelectorViewModelGenerator _playlistSelectorGenerator;
        private readonly ISettings _settings;
        private readonly IPlaylistPreferences _playlistPreferences;
        private readonly IPlaylist _playlist;
        private readonly IPlaylistItemAdder _playlistItemAdder;

        /// <summary>
        /// ShowPlaylistSelector is fed by CopyItemToPlaylistAsync. NavigateTo is fed by
        /// PlayAllAsync and by each item's NavigateTo. Exit is fed by the backup/restore service's
        /// UserdataChanged.
        /// </summary>
        private readonly Subject<IPlaylistSelectorViewModel> _showPlaylistSelectorSubject = new Subject<IPlaylistSelectorViewModel>();
        private readonly Subject<NavigateToPlaylistPlayerArgs> _navigateSubject = new Subject<NavigateToPlaylistPlayerArgs>();
        private readonly Subject<Unit> _exitSubject = new Subject<Unit>();

        /// <summary>
        /// Runs parallel to the real items in ChildViewModels. The insert, replace and reorder code
        /// index both lists with the same position number. Pending-import placeholders are added
        /// only to ChildViewModels, never here, so they don't count in Summary or playback.
        /// </summary>
        private readonly List<PlaylistItemInfo> _itemInfo = new List<PlaylistItemInfo>();

        //Interaction to make PlaylistItemViewModel's renaming more testable, since it uses a dialog.
        public Interaction<string, string> RenameItem { get; } = new Interaction<string, string>();

        /// <summary>
        /// Validates dependencies, then builds every subscription. All of them go into Disposables
        /// except the pending-import ones in PrepareForPendingImport, which end on their own after
        /// the import yields one value or fails.
        /// </summary>
        public PlaylistViewModel(
            IPlaylist playlist,
            IFolder userdataFolder,
            IPlaylistItemInfoLoader infoLoader,
            IPlaylistItemAdder playlistItemAdder,
            IPlaylistSelectorViewModelGenerator playlistSelectorGenerator,
            IPublicationCollection publicationCollection,
            IEventAggregator eventAggregator,
            IBackupRestoreService backupRestoreService,
            IConnectivity connectivity,
            ISettings settings,
            IPlaylistPreferences playlistPreferences)
        {
            Validation.Requires.NotNull(playlist, nameof(playlist));
            Validation.Requires.NotNull(userdataFolder, nameof(userdataFolder));
            Validation.Requires.NotNull(infoLoader, nameof(infoLoader));
            Validation.Requires.NotNull(playlistItemAdder, nameof(playlistItemAdder));
            Validation.Requires.NotNull(playlistSelectorGenerator, nameof(playlistSelectorGenerator));
            Validation.Requires.NotNull(publicationCollection, nameof(publicationCollection));
            Validation.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Validation.Requires.NotNull(connectivity, nameof(connectivity));
            Validation.Requires.NotNull(settings, nameof(settings));
            Validation.Requires.NotNull(playlistPreferences, nameof(playlistPreferences));

            _playlist = playlist;
            _playlistItemAdder = playlistItemAdder;
            _playlistSelectorGenerator = playlistSelectorGenerator;
            _eventAggregator = eventAggregator;
            _connectivity = connectivity;
            _settings = settings;
            _playlistPreferences = playlistPreferences;

            // Title follows every name the playlist emits, so a rename shows without reloading.
            _playlist.Name
                .Do(name => Title = name)
                .Subscribe()
                .DisposeWith(Disposables);

            // Placeholder image until the cover path resolves. It is also the fallback whenever
            // the pipeline below yields a null image.
            this.ImageSource = this.InvalidImageSource();

            // Path to file to image source. A null path, or a null file from GetFileAsync,
            // produces a null image, which the Do below turns back into the invalid placeholder.
            // Image loads are flattened with Merge and assigned on the main thread.
            _playlist.CoverImagePath
                .SelectMany(async path => path is null 
                    ? null 
                    : await userdataFolder.GetFileAsync(path))
                .Select(file => file is null 
                    ? Observable.Return<ImageSource>(null) 
                    : this.LoadImageSource(file))
                .Merge()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(img => 
                {
                    this.ImageSource = img ?? this.InvalidImageSource();
                })
                .Subscribe()
                .DisposeWith(Disposables);

            // AsObservable hides the OnNext side of each subject, so only this class can emit.
            NavigateTo = _navigateSubject.AsObservable();
            Exit = _exitSubject.AsObservable();
            ShowPlaylistSelector = _showPlaylistSelectorSubject.AsObservable();
            PlayAllLabel = AppResources.action_play_all;
            ShuffleLabel = AppResources.action_shuffle;
            EmptyStateLabel = AppResources.message_no_playlist_items;
            LearnMoreLabel = AppResources.action_learn_more;
            AddToPlaylistLabel = AppResources.action_add_to_playlist;

            LearnMore = ReactiveCommand.Create(ShowCoachingTip);

            // The parameter is the shuffle flag. True plays the items in random order; false plays
            // them in on-screen order.
            PlayPlaylist = ReactiveCommand.CreateFromTask<bool>(this.PlayAllAsync);

            // Any UserdataChanged emission is forwarded as an Exit signal. The view model does not
            // reload itself in response.
            backupRestoreService.UserdataChanged
                .Subscribe(_ => _exitSubject.OnNext(Unit.Default))
                .DisposeWith(Disposables);

            // Publish shares one subscription to PlaylistItems among the three diff pipelines
            // below. Nothing flows until Connect at the end of the wiring, so none of the
            // pipelines misses the first emission.
            var positionedItems = _playlist.PlaylistItems.Publish();

            // Set while this class inserts loaded items into ChildViewModels. This keeps the
            // resulting Add events from being treated as user reorders by the
            // CollectionChangedEvents pipeline, whose filter reads the flag synchronously when the
            // event fires.
            bool ignoreCollectionInsertEvents = false;

            // Diffs against the previous emission, with an empty list as the first previous value.
            // Each item not present before is paired with its index in the new list. Example:
            // previous [A,B] and current [A,C,B] gives [(C,1)]. Empty diffs are dropped before
            // loading.
            var newPositionedItems = positionedItems
                .Select(items => items.ToList())
                .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => current
                    .Where(item => !previous.Contains(item))
                    .Select(item => (item, current.IndexOf(item))))
                .Where(items => items.Any())
                .SelectMany(items => LoadItems(items))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(loadedItems =>
                {
                    ignoreCollectionInsertEvents = true;
                    foreach (var (itemInfo, position) in loadedItems)
                    {
                        // LoadItems returns the entries sorted by position, so inserting in
                        // ascending order puts each at its final index. Example: previous [A,B],
                        // current [A,C,B,D]. C is inserted at 1, giving [A,C,B], then D at 3,
                        // giving [A,C,B,D].
                        _itemInfo.Insert(position, itemInfo);
                        ChildViewModels.Insert(position, itemInfo.PlaylistItemViewModel);
                    }
                    ignoreCollectionInsertEvents = false;
                });

            // Finds items of the previous list that are missing from the current one. SelectMany
            // flattens them so each removed item is handled separately.
            var removedItems = positionedItems
                .Select(items => items.ToList())
                .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => previous
                    .Where(item => !current.Contains(item))
                    .ToList())
                .SelectMany(removed => removed)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(removedItem =>
                {
                    // The using disposes the removed info after it is taken out of both lists.
                    // This releases everything LoadItem attached to that info.
                    using (var oldInfo = _itemInfo.Find(item => item.Model == removedItem))
                    {
                        _itemInfo.Remove(oldInfo);
                        ChildViewModels.Remove(ChildViewModels.First(item => item == oldInfo.PlaylistItemViewModel));
                    }
                });

            // Handles reorders. Only emissions with the same count as the previous one are
            // considered, so an add or remove isn't read as a move. Each item whose index changed
            // is paired with its new index. Example: [A,B,C] to [B,A,C] gives [(B,0),(A,1)].
            positionedItems
                .Select(items => items.ToList())
                .ComparePrevious(new List<IPlaylistItem>(), (previous, current) => (previous, current))
                .Where(update => update.Item1.Count == update.Item2.Count)
                .Select(update => update.Item2
                    .Where(item => update.Item1.Contains(item) && update.Item1.IndexOf(item) != update.Item2.IndexOf(item))
                    .Select(item => (item, update.Item2.IndexOf(item)))
                    .ToList())
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(update =>
                {
                    // Lookups use a snapshot taken before any write, because writing
                    // _itemInfo[newLocation] overwrites an entry that a later pair may still need
                    // to find. In the example, writing B at 0 would otherwise replace A before A's
                    // own pair is handled.
                    var before = _itemInfo.ToList();
                    foreach (var pair in update)
                    {
                        var (item, newLocation) = pair;

                        var itemInfo = before.First(info => info.Model == item);

                        _itemInfo[newLocation] = itemInfo;
                    }
                })
                .DisposeWith(Disposables);

            // Summary is recomputed after each batch of adds and after each removal. Per-item
            // duration changes are handled separately in LoadItem.
            newPositionedItems
                .Select(_ => Unit.Default)
                .Merge(removedItems.Select(_ => Unit.Default))
                .Do(_ => this.UpdateSummary())
                .Subscribe()
                .DisposeWith(Disposables);

            // Connecting last ensures all three diff pipelines are subscribed before the first
            // list arrives. The connection is disposed with the view model.
            positionedItems.Connect().DisposeWith(Disposables);

            // Turns UI-driven Add and Move changes into a model reorder. Throttle waits until 500
            // ms pass without a qualifying change and keeps only the last one, so a drag that
            // raises several events yields one reorder. The view model at NewItems[0] is mapped
            // back to its model; pending placeholders have no info and are dropped by the null
            // check. Then the model's reorder option whose Position equals the new index is
            // selected. If no option matches, nothing happens.
            CollectionChangedEvents
                .Where(change => ignoreCollectionInsertEvents == false && (change.Action == NotifyCollectionChangedAction.Move || change.Action == NotifyCollectionChangedAction.Add))
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(change => (_itemInfo.FirstOrDefault(info => info.PlaylistItemViewModel == change.NewItems[0])?.Model, change.NewStartingIndex))
                .Where(change => change.Item1 != null)
                .SelectMany(change => change.Item1.GetReorderOptionsAsync()
                    .ToObservable()
                    .Select(options => options.FirstOrDefault(option => option.Position == change.Item2)))
                .Select(reorderOption => reorderOption?.SelectAsync())
                .Subscribe()
                .DisposeWith(Disposables);

            // When a publication is registered or unregistered, every loaded item that the
            // location map ties to that publication key is rebuilt at its current index. If none
            // match, LoadItems emits an empty batch and the loop below does nothing.
            publicationCollection.PublicationUnregistered
                .Merge(publicationCollection.PublicationRegistered.Select(card => card.PublicationKey))
                .SelectMany(pubKey => _playlist.LocationMap
                    .Select(map => map.ItemsByPublication.Where(entry => entry.Key.ToPublicationKey().Equals(pubKey)).SelectMany(entry => entry.Value)))
                .Select(updatedItems => _itemInfo
                    .Where(info => updatedItems.Contains(info.Model))
                    .Select(info => (info.Model, _itemInfo.IndexOf(info)))
                    .ToList())
                .SelectMany(items => LoadItems(items))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(updates =>
                {
                    // Each entry carries the position it was loaded for. The old info at that
                    // index is disposed and replaced, and the child view model at the same index
                    // is swapped, keeping both lists aligned.
                    foreach (var (item, position) in updates)
                    {
                        using (var info = _itemInfo[position])
                            _itemInfo.Replace(info, item);
                        ChildViewModels[position] = item.PlaylistItemViewModel;
                    }
                })
                .DisposeWith(Disposables);

            // The parameter is the picked file. A null file completes with true and imports
            // nothing. Otherwise the stream is opened only to read its length for the placeholder
            // subtitle and is disposed straight away. The result is true when the adder yields an
            // item and false when it yields null.
            AddToPlaylistFromFilePicker = ReactiveCommand.CreateFromObservable<FileResult, bool>((FileResult payload) =>
            {
                if (payload != null)
                {
                    return Observable.Return(payload)
                        .SelectMany(async r => await r.OpenReadAsync())
                        .SelectMany(stream =>
                        {
                            long length;
                            using (stream)
                                length = stream.Length;
                            // ToObservable wraps the already-started task. The placeholder's
                            // subscription and the command's result therefore observe the same
                            // single import.
                            var importOperation = _playlistItemAdder.AddIndependentItemAsync(_playlist, payload).ToObservable();
                            PrepareForPendingImport(payload.FileName, length, importOperation);
                            return importOperation;
                        })
                        .Select(item => item != null);
                }
                return Observable.Return(true);
            });

            AddToPlaylistFromDropOperation = ReactiveCommand.CreateFromObservable<IFile, bool>((IFile payload) =>
            {
                if (payload != null)
                {
                    // Observable.Using opens the file, reads its Length, and disposes the stream
                    // when that inner sequence ends. The import then starts with the measured
                    // size, as in the file-picker command.
                    return Observable.Using(
                            async ct => await payload.OpenAsync(FileAccess.Read),
                            (stream, ct) => Task.FromResult(Observable.Return(stream.Length)))
                        .SelectMany(size =>
                        {
                            var importOperation = _playlistItemAdder.AddIndependentItemAsync(_playlist, payload).ToObservable();
                            PrepareForPendingImport(payload.Name, size, importOperation);
                            return importOperation;
                        })
                        .Select(item => item != null);
                }
                return Observable.Return(true);
            });

            // Concat subscribes to each loader call only after the previous one completes, so
            // items in a batch load one after another. ToList waits for the whole batch, then the
            // entries are ordered by position, which the insert loop relies on. Every info passes
            // through LoadItem before it is returned.
            IObservable<IEnumerable<(PlaylistItemInfo, int)>> LoadItems(IEnumerable<(IPlaylistItem, int)> items)
            {
                return items
                    .ToList()
                    .Select(item => infoLoader.CreateItemViewModelInfoAsync(_playlist, item.Item1).ToObservable()
                        .Select(itemInfo => (this.LoadItem(itemInfo), item.Item2)))
                    .Concat()
                    .ToList()
                    .Select(loaded => loaded.OrderBy(entry => entry.Item2));
            }

            // Appends a placeholder at the end of ChildViewModels on the main thread. It is
            // removed once the import yields its first value. Catch turns a failed import into
            // null, so the placeholder is removed on failure too.
            void PrepareForPendingImport(string title, long size, IObservable<IPlaylistItem> importOperation)
            {
                Observable.Return(new PendingImportItemViewModel(title, size))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(pendingItem => ChildViewModels.Add(pendingItem))
                    .SelectMany(pendingItem => importOperation
                        .Take(1)
                        .Catch(Observable.Return<IPlaylistItem>(null))
                        .Select(_ => pendingItem))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(pendingItem => ChildViewModels.Remove(pendingItem));
            }
        }

        public IObservable<NavigateToPlaylistPlayerArgs> NavigateTo { get; }
        public IObservable<Unit> Exit { get; }
        public IObservable<IPlaylistSelectorViewModel> ShowPlaylistSelector { get; }

        [Reactive] public string Title { get; private set; }
        [Reactive] public string Summary { get; private set; }
        public string EmptyStateLabel { get; }
        public string LearnMoreLabel { get; }
        public string AddToPlaylistLabel { get; }
        public ReactiveCommand<Unit, Unit> LearnMore { get; }
        public ReactiveCommand<FileResult, bool> AddToPlaylistFromFilePicker { get; }
        public ReactiveCommand<IFile, bool> AddToPlaylistFromDropOperation { get; }
        public string PlayAllLabel { get; }
        public string ShuffleLabel { get; }
        public ReactiveCommand<bool, Unit> PlayPlaylist { get; }
        [Reactive] public ImageSource ImageSource { get; private set; }
        /// <summary>
        /// Tells the image loader to cache this cover in memory only.
        /// </summary>
        public CacheType CacheType => CacheType.Memory;

        /// <summary>
        /// Returns true only when the playlist reports Renamed. Any other RenameResult gives false.
        /// </summary>
        public async Task<bool> RenamePlaylistAsync(string newTitle) =>
            await _playlist.RenameAsync(newTitle) == RenameResult.Renamed;

        public Task DeletePlaylistAsync() => _playlist.DeleteAsync();

        protected override Task<IEnumerable<IPlaylistItemViewModel>> LoadChildrenAsync() =>
            Task.FromResult<IEnumerable<IPlaylistItemViewModel>>(ChildViewModels);

        /// <summary>
        /// Adds up every item's Duration, rounds the total minutes, and fills two resource
        /// templates joined by a bullet after removing U+200B characters. The + 0.01 matters
        /// because Math.Round defaults to round-half-to-even. For 1:30 plus 1:00, 2.5 alone would
        /// give "2", while 2.51 gives "3".
        /// </summary>
        private void UpdateSummary()
        {
            var totalMinutes = _itemInfo.Select(info => info.PlaylistItemViewModel).Aggregate(TimeSpan.Zero, (total, p) => p.Duration + total).TotalMinutes;
            Summary = (AppResources.label_playlist_items + " • " + AppResources.label_playlist_duration)
                .Replace("\u200B", string.Empty)
                .Replace("{count}", _itemInfo.Count.ToString())
                .Replace("{number}", Math.Round(totalMinutes + 0.01).ToString());
        }

        /// <summary>
        /// Does nothing for an empty playlist. OrderBy computes each key once, so shuffle gives
        /// every item one random key; otherwise items follow their current order in
        /// ChildViewModels. Navigation happens only if the first item's player item is non-null.
        /// The whole ordered list then goes to the player in PlayAll mode.
        /// </summary>
        private async Task PlayAllAsync(bool shuffle)
        {
            if (_itemInfo.Any())
            {
                var playerItemViewModels = _itemInfo
                    .OrderBy(info => shuffle
                        ? Guid.NewGuid().GetHashCode()
                        : ChildViewModels.IndexOf(info.PlaylistItemViewModel))
                    .Select(info => info.PlaylistPlayerItem)
                    .ToList();

                // Awaits the first value of the first item's PlayerItem stream. FirstAsync throws
                // if that stream completes without a value.
                var firstPlayerItem = await playerItemViewModels.First().PlayerItem.FirstAsync();

                if (firstPlayerItem != null && firstPlayerItem.PlayerItem != null)
                {
                    _navigateSubject.OnNext(new NavigateToPlaylistPlayerArgs(PlayerViewModel.CreateForPlaylist(playerItemViewModels, _eventAggregator, _settings, _playlistPreferences, _connectivity, _playlistSelectorGenerator, PlayerViewModel.PlayMode.PlayAll), false));
                }
            }
        }

        /// <summary>
        /// Uses only the first player item. A source that isn't a VideoSource gives a list holding
        /// just this item. A video source is ungrouped on the playlist through the model.
        /// LoadItem's subscription ignores the returned list, so this view only picks up the result
        /// through the PlaylistItems diff.
        /// </summary>
        private IObservable<IReadOnlyList<IPlaylistItem>> UngroupPlaylistItem(PlaylistItemInfo info)
        {
            return info.PlaylistPlayerItem.PlayerItem.Select(item => item.PlayerItem.Source)
                .SelectMany(async source =>
                {
                    if (!(source is VideoSource video))
                    {
                        return new List<IPlaylistItem>
                            {
                                info.Model
                            };
                    }

                    return await info.Model.UngroupInstalledItemAsync(_playlist, video);
                })
                .Take(1);
        }

        /// <summary>
        /// Reads the current item list once, finds this item's index, and adds its player item at
        /// index + 1 so the copy lands right after the original. Example: an item at index 2 is
        /// added at position 3. If the model isn't in the list, IndexOf gives -1 and the position
        /// becomes 0.
        /// </summary>
        private IObservable<Unit> DuplicateItem(PlaylistItemInfo info)
        {
            //It might seem pointless to perform the following work on the vm/info instead of mutating the playlist item directly,
            //But this work is performed this way in order to keep the order in the playlist (which is required to add the new item in the correct place).
            return _playlist.PlaylistItems.Take(1)
                .SelectMany(items => info.PlaylistPlayerItem.PlayerItem
                .Select(item => (item, items.IndexOf(info.Model))))
                .Do(entry => entry.Item1.AddToPlaylist(_playlist, (uint)(entry.Item2 + 1)))
                .Select(_ => Unit.Default);
        }

        /// <summary>
        /// The selector's callback adds this item's first player item at the playlist and position
        /// the user picks. The selector's children are loaded before it is pushed to
        /// ShowPlaylistSelector, so the view receives a filled list.
        /// </summary>
        private async Task CopyItemToPlaylistAsync(PlaylistItemInfo info)
        {
            var selectorVm = await _playlistSelectorGenerator.CreateAsync((playlist, position) =>
            info.PlaylistPlayerItem.PlayerItem.Take(1)
                .Subscribe(playerItem => playerItem.AddToPlaylist(playlist, position)));

            await selectorVm.LoadChildrenAsync();

            _showPlaylistSelectorSubject.OnNext(selectorVm);
        }

        /// <summary>
        /// Wires one info into this view model and returns the same instance. Every subscription is
        /// added to info.Disposables rather than to this view model's, so it belongs to that item's
        /// lifetime.
        /// </summary>
        private PlaylistItemInfo LoadItem(PlaylistItemInfo info)
        {
            var playlistItem = info.Model;

            // Any change to the item's Duration refreshes the playlist summary.
            info.PlaylistItemViewModel.ObservableForProperty(p => p.Duration).Do(_ => this.UpdateSummary()).Subscribe().DisposeWith(info.Disposables);

            // Skip(1) ignores the trim value current at subscription, so a thumbnail is made only
            // when the start trim changes. The frame time is ClipStartTime plus the new offset,
            // with null counted as zero. Example: clip start 10 s and trim 5 s take the frame at
            // 15 s. The image is stored as a JPEG and its stream disposed afterwards.
            playlistItem.StartTrimOffset.Skip(1)
                .SelectMany(newTrim => info.PlaylistPlayerItem.PlayerItem
                    .Select(item => (info.PlaylistItemViewModel.ClipStartTime + (newTrim ?? TimeSpan.Zero), item.PlayerItem.Source)))
                .Where(trimPackage => trimPackage.Source != null)
                .Select(async trimPackage =>
                {
                    return await VideoSourceEx.CreateThumbnailAsync(trimPackage.Source.Path, trimPackage.Item1, 250, 250, 90);
                })
                .Merge()
                .Select(async thumbnail =>
                {
                    using (thumbnail)
                    {
                        await playlistItem.SetThumbnailAsync(new Thumbnail(thumbnail, "image/jpeg"));
                    }
                })
                .Subscribe()
                .DisposeWith(info.Disposables);

            // Playing one item starts the player at that item. Items from its current index in
            // _itemInfo onward go to the player in Play mode. Example: for [A,B,C,D], tapping C
            // sends [C,D]. The emitted bool is passed through as the args' second value.
            info.PlaylistItemViewModel.NavigateTo
                .Do(showInTrim =>
                {
                    var firstItemPosition = _itemInfo.IndexOf(info);
                    _navigateSubject.OnNext(new NavigateToPlaylistPlayerArgs(PlayerViewModel.CreateForPlaylist(_itemInfo.Zip(Enumerable.Range(0, _itemInfo.Count), (item, index) => (item, index)).Where(item => item.index >= firstItemPosition).Select(item => item.item.PlaylistPlayerItem).ToList(), _eventAggregator, _settings, _playlistPreferences, _connectivity, _playlistSelectorGenerator, PlayerViewModel.PlayMode.Play), showInTrim));
                })
                .Subscribe()
                .DisposeWith(info.Disposables);

            // The player item's Inform and Prompt interactions are forwarded to the item view
            // model's, so dialogs raised on the player side are answered by the item view's
            // handlers.
            info.PlaylistPlayerItem.Inform.RegisterHandler(async interaction => interaction.SetOutput(await info.PlaylistItemViewModel.Inform.Handle(interaction.Input))).DisposeWith(info.Disposables);

            info.PlaylistPlayerItem.Prompt.RegisterHandler(async interaction => interaction.SetOutput(await info.PlaylistItemViewModel.Prompt.Handle(interaction.Input))).DisposeWith(info.Disposables);

            // Menu requests from the item are routed to the private helpers with this info bound.
            // Copy runs its task from Select; duplicate runs its observable through SelectMany.
            info.PlaylistItemViewModel.AddToPlaylistRequested.Select(_ => CopyItemToPlaylistAsync(info)).Subscribe().DisposeWith(info.Disposables);
            info.PlaylistItemViewModel.DuplicateRequested.SelectMany(_ => DuplicateItem(info)).Subscribe().DisposeWith(info.Disposables);

            // Select plus Merge subscribes to each ungroup observable, so the ungroup runs once
            // per request.
            info.PlaylistItemViewModel.UngroupRequested.Select(_ => UngroupPlaylistItem(info)).Merge().Subscribe().DisposeWith(info.Disposables);

            // Sends the item's current title to the playlist-level RenameItem interaction and
            // returns whatever its handler outputs.
            info.PlaylistItemViewModel.Rename.RegisterHandler(async interaction => interaction.SetOutput(await RenameItem.Handle(info.PlaylistItemViewModel.Title)))
                .DisposeWith(info.Disposables);

            return info;
        }

        /// <summary>
        /// Publishes a coaching tip through the event aggregator. It uses the add-to-playlist
        /// heading, the playlists message, and an animation file path converted for the current
        /// platform.
        /// </summary>
        private void ShowCoachingTip()
        {
            _eventAggregator
                .GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
                .Publish(new CoachingTip<CoachingTipPresentationPayloadLottie>(
                    CoachingTipTrigger.UserInEmptyPlaylistRequestsCoachingTip,
                    new CoachingTipPresentationPayloadLottie(
                        heading: AppResources.action_add_to_playlist,
                        content: AppResources.message_whatsnew_playlists,
                        animationFilePath: "coach_add_to_playlist.json".ToPlatformPath()
                    ),
                    true));
        }

        /// <summary>
        /// Placeholder row shown during an import. IsPendingImport is true and the subtitle is the
        /// file-size label. Its request streams never emit and its actions do nothing, so none of
        /// LoadItem's wiring applies to it.
        /// </summary>
        private sealed class PendingImportItemViewModel : ReactiveObject, IPlaylistItemViewModel
        {
            public bool IsPendingImport { get; } = true;
            public Interaction<string, string> Rename { get; } = new Interaction<string, string>();
            public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();
            public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();
            public IObservable<Unit> AddToPlaylistRequested { get; } = Observable.Never<Unit>();
            public IObservable<Unit> DuplicateRequested { get; } = Observable.Never<Unit>();
            public IObservable<Unit> UngroupRequested { get; } = Observable.Never<Unit>();
            public IObservable<bool> NavigateTo { get; } = Observable.Never<bool>();

            public PendingImportItemViewModel(string title, long size)
            {
                Title = title;
                // The subtitle is built from the byte count read before the import started.
                PublicationSubtitle = FileSize.GetLabel(size);
            }

            public string Title { get; }
            public string PublicationSubtitle { get; }
            public bool DownsampleToViewSize { get; }
            public bool ShowDuration { get; }
            public bool IsGrouped { get; }
            public string GroupingSubtitle { get; }
            public TimeSpan ClipStartTime { get; }
            public TimeSpan Duration { get; }
            public TimeSpan BaseDuration { get; }
            public TimeSpan StartTrimOffset { get; }
            public TimeSpan EndTrimOffset { get; }
            public bool IsTrimmed { get; }
            public string EndActionLabel { get; }
            public ImageSource ImageSource { get; }
            public CacheType CacheType { get; }
            public EndAction EndAction { get; set; }

            public void Select()
            {
            }

            public Task HandleMenuActionAsync(PlaylistItemContextAction action) => Task.CompletedTask;

            public void Trim(TimeSpan? startOffset, TimeSpan? endOffset)
            {
            }
        }
    }
}
