/*
 * Plays a playlist of media items and wires the current item's streams into the player. The base
 * class builds a setter that, whenever an item becomes current, disposes the previous item's
 * subscriptions and subscribes to the new item's share, selection, marker seek and reference
 * streams, which pause, seek or navigate. The playlist view model keeps an ordered list of entries
 * and a current entry. Setting the entry resolves its selectable player item on the main thread
 * and makes it CurrentItem, which loads it and sets up play mode, one item after another. Player
 * events, end of media and trim mode move through or edit the list around that entry.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Prism.Events;
using ReactiveUI;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.Reactive;
using Bradano.Meps.Jwpub;
using Xamarin.Essentials.Interfaces;
using Bradano.RenreRix.App.Services.Playlists;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Player.Images;
using System.Reactive.Subjects;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using Bradano.RenreRix.App.ViewModels.Player.Markers;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        private abstract partial class PlayerViewModelBase : ReactiveObject, IPlayerViewModel
        {
            /// <summary>
            /// The caller owns both disposables and the returned setter closes over them. Clearing
            /// both at the start of each call leaves only the newest item's subscriptions live.
            /// Navigation is kept in its own set so it can be rebuilt on a marker-collection change
            /// without dropping the rest.
            /// </summary>
            private Action<IPlayerItemViewModel> CreateCurrentItemSetter(
                CompositeDisposable currentItemDisposables,
                CompositeDisposable referenceMarkerNavDisposables
            )
            {
                Action<IPlayerItemViewModel> setNewPlayerItem = (playerItem) =>
                {
                    // CompositeDisposable.Clear disposes the held subscriptions but leaves the
                    // container reusable, unlike Dispose.
                    currentItemDisposables.Clear();
                    referenceMarkerNavDisposables.Clear();

                    // Sharing a file and sharing a link both lead to the same pause.
                    Observable.Merge(
                        playerItem.ShareFile,
                        playerItem.ShareLink
                    )
                    .Subscribe(ShowShare)
                    .DisposeWith(currentItemDisposables);

                    // With skipInitial set, only changes made after this subscription count.
                    // Take(1) after the null filter acts on the first real child selection and
                    // then completes.
                    playerItem.ObservableForProperty(x => x.SelectedChild, false, true)
                        .Select(x => x.Value)
                        .Where(x => x is not null)
                        .Take(1)
                        .Subscribe(selected =>
                        {
                            // The unfocused markers are copied to a list first, so their flags are
                            // changed outside the running query.
                            var previousSelection = playerItem.ChildViewModels
                                .OfType<MediaMarkerViewModel>()
                                .Where(marker => marker.IsUnfocused)
                                .ToList();

                            foreach (var marker in previousSelection)
                            {
                                marker.IsUnfocused = false;
                            }

                            // Cue times are emptied at the same moment the markers lose their
                            // unfocused state.
                            CueTimes = Enumerable.Empty<TimeSpan>();
                        })
                        .DisposeWith(currentItemDisposables);

                    Action<ObservableCollection<IMediaMarkerViewModel>> updateMarkerDisposables = (markers) =>
                    {
                        // Any change to the marker collection drops the reference-marker
                        // navigation subscriptions and makes them again for the markers then in it,
                        // references shown among them included: a referenced video or publication
                        // opens from this player. The per-marker subscriptions below are made once
                        // for the markers present now and are not rebuilt on change.
                        Observable
                            .FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                                onNext => (_, e) => onNext(e),
                                handler => markers.CollectionChanged += handler,
                                handler => markers.CollectionChanged -= handler
                            )
                            .StartWith((NotifyCollectionChangedEventArgs)null)
                            .Subscribe(_ =>
                            {
                                // Clearing first keeps one OpenVideo and one OpenPublication
                                // subscription per marker. Without it, each collection change
                                // would stack duplicate navigations. StartWith(null) makes this
                                // run once at once for the initial markers.
                                referenceMarkerNavDisposables.Clear();
                                // A snapshot is iterated so that a collection change during the
                                // loop cannot break the enumeration.
                                foreach (var reference in markers.ToList())
                                {
                                    reference.OpenVideo
                                        .Subscribe(player => _navigateToVideo.OnNext(player))
                                        .DisposeWith(referenceMarkerNavDisposables);
                                    reference.OpenPublication
                                        .Subscribe(publication => _navigateToPublication.OnNext(publication))
                                        .DisposeWith(referenceMarkerNavDisposables);
                                }
                            })
                            .DisposeWith(currentItemDisposables);

                        foreach (var marker in markers)
                        {
                            // Each seek is shifted by StartTime before reaching SeekTo: a marker
                            // at 1:30 with StartTime 0:30 seeks to 1:00.
                            marker.Seek
                                .Select(AdjustMarkerSeekTime)
                                .Do(SeekTo)
                                .Subscribe()
                                .DisposeWith(currentItemDisposables);

                            // References emits whole reference collections. These are flattened,
                            // and every reference's OpenImage is merged into one stream.
                            marker.References
                                .SelectMany(references => references)
                                .SelectMany(reference => reference.OpenImage)
                                .Subscribe(ShowReferenceMode)
                                .DisposeWith(currentItemDisposables);
                        }
                    };

                    // Only the loaded child collection is wired: an item made current before it
                    // loads (a playlist's) first shows its empty pre-load collection, which is skipped.
                    playerItem.WhenAnyValue(x => x.ChildViewModels)
                        .Where(x => x is not null)
                        .Skip(playerItem.HasLoaded ? 0 : 1).Take(1)
                        .Subscribe(updateMarkerDisposables)
                        .DisposeWith(currentItemDisposables);
                };

                return setNewPlayerItem;
            }

            /// <summary>
            /// Sharing shows the share sheet over the player, so playback pauses first.
            /// </summary>
            private void ShowShare(Unit _) => Execute(PlayerAction.Pause);

            /// <summary>
            /// Marker starts are absolute, while seek positions are relative to StartTime.
            /// </summary>
            private TimeSpan AdjustMarkerSeekTime(TimeSpan markerStart) => markerStart - StartTime;

            /// <summary>
            /// An image reference opens in the image viewer, with playback paused.
            /// </summary>
            private void ShowReferenceMode(IImageViewerViewModel imageViewer)
            {
                // Pausing comes before the viewer is pushed, so playback is already stopped when
                // it appears.
                Execute(PlayerAction.Pause);
                _navigateToImage.OnNext(imageViewer);
            }
        }

        private sealed partial class PlaylistPlayerViewModel
            : PlayerViewModelBase
        {
            /// <summary>
            /// A separate list copy of the entries, used for IndexOf lookups and position-based
            /// access.
            /// </summary>
            private readonly IList<IPlaylistPlayerItemViewModel> _playlistItems;
            private readonly IReadOnlyList<IPlaylistPlayerItemViewModel> _playerItems;
            private readonly PlayMode _playMode;
            private readonly IPlaylistSelectorViewModelGenerator _selectorGenerator;
            private readonly IPlaylistPreferences _preferences;
            /// <summary>
            /// Set only once the current entry's player item resolves. Until then, the playlist
            /// selector cannot be created.
            /// </summary>
            private ISelectablePlayerItem? _currentSelectablePlayerItem;
            private IPlaylistPlayerItemViewModel? _currentPlaylistItem;

            /// <summary>
            /// Position is a zero-based index into playerItems. If it is at or past the end, First
            /// throws. The CurrentItem pipeline is subscribed before the first entry is assigned,
            /// so the first item's load is not missed.
            /// </summary>
            internal PlaylistPlayerViewModel(
                IReadOnlyList<IPlaylistPlayerItemViewModel> playerItems,
                PlayMode playMode,
                int position,
                IPlaylistSelectorViewModelGenerator selectorGenerator,
                IEventAggregator eventAggregator,
                ISettings appSettings,
                IPlaylistPreferences preferences,
                IConnectivity connectivity
            ) : base(appSettings)
            {
                _playMode = playMode;
                _playerItems = playerItems;
                _selectorGenerator = selectorGenerator;
                _preferences = preferences;

                _playlistItems = _playerItems.ToList();

                // Concat runs each item's load and play-mode setup to completion before starting
                // the next, so rapid item changes never overlap.
                this.WhenAnyValue(vm => vm.CurrentItem).OfNonnullType()
                    .Select(item => Observable.FromAsync(async () =>
                    {
                        await item.TryLoadingAsync();
                        // Play-mode setup reloads the source for the entry current when the load
                        // finishes.
                        await InitializeForPlayModeAsync(true, CurrentPlaylistItem!.PlaylistItem);
                    }))
                    .Concat()
                    .Subscribe()
                    .DisposeWith(Disposables);

                // Entries before the position are skipped: position 2 in a list of five starts on
                // the third entry.
                CurrentPlaylistItem = _playlistItems.Skip(position).First();
            }

            private IPlaylistPlayerItemViewModel? CurrentPlaylistItem
            {
                get => _currentPlaylistItem;
                set
                {
                    // The field changes before the player item resolves. CanSelectNext and
                    // CanSelectPrevious therefore reflect the new entry at once, while CurrentItem
                    // changes only when PlayerItem emits.
                    _currentPlaylistItem = value;

                    if (value is not IPlaylistPlayerItemViewModel playlistItem)
                    {
                        return;
                    }

                    // Take(1) comes before the null filter, so a null first value sets nothing and
                    // ends the subscription. CurrentItem is then assigned on the main-thread
                    // scheduler.
                    playlistItem.PlayerItem
                        .Take(1)
                        .Where(selectableItem => selectableItem is not null)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(selectableItem =>
                        {
                            _currentSelectablePlayerItem = selectableItem;
                            CurrentItem = selectableItem.PlayerItem;
                        });
                }
            }

            /// <summary>
            /// With three entries, indices 0 and 1 can move on, while index 2 is the last and
            /// cannot.
            /// </summary>
            private bool CanSelectNext =>
                CurrentPlaylistItem is IPlaylistPlayerItemViewModel playlistPlayerItem
                && _playlistItems.IndexOf(playlistPlayerItem) < _playlistItems.Count - 1;

            /// <summary>
            /// Only the first entry, index 0, has no previous entry.
            /// </summary>
            private bool CanSelectPrevious =>
                CurrentPlaylistItem is IPlaylistPlayerItemViewModel playlistPlayerItem
                && _playlistItems.IndexOf(playlistPlayerItem) > 0;


            /// <summary>
            /// Playback is paused before anything else. Null is returned when there is no current
            /// entry or no source after trim-mode setup, and no trimmer is built then.
            /// </summary>
            public override ITrimmerViewModel? ShowTrim()
            {
                Execute(PlayerAction.Pause);

                if (CurrentPlaylistItem is not IPlaylistPlayerItemViewModel
                    currentPlaylistItem)
                    return null;

                var playlistItem = currentPlaylistItem.PlaylistItem;

                // The source is loaded or reloaded when none is loaded yet or the entry is already
                // trimmed.
                InitializeForTrimMode(Source is null || playlistItem.IsTrimmed);

                if (Source is null)
                {
                    return null;
                }

                // The callback passed to the trimmer toggles playback between play and pause.
                var trimmerDialog = new VideoTrimmerViewModel(() =>
                {
                    Execute(IsPlaying ? PlayerAction.Pause : PlayerAction.Play);
                },
                playlistItem)
                {
                    // A remote source is passed as its full URI string, and a local one as its
                    // file path.
                    MediaSource = Source.IsRemote
                        ? Source.Source.ToString()
                        : Source.Source.LocalPath
                };

                trimmerDialog.StartTime = StartTime;
                trimmerDialog.EndTime = EndTime;

                trimmerDialog.TrimStartTime =
                    playlistItem.StartTrimOffset;

                // The trim end is stored as an offset from the end but shown from the start: a
                // base duration of 10:00 with a 1:00 end offset gives 9:00.
                trimmerDialog.TrimEndTime =
                    playlistItem.BaseDuration - playlistItem.EndTrimOffset;

                var trimmerDisposables = new CompositeDisposable();

                // Emits false first, then true once the trimmer reports loaded. Replay(1) hands
                // each later subscriber only the latest of these values.
                var loaded = trimmerDialog
                    .NotifyLoaded
                    .Select(_ => true)
                    .StartWith(new[] { false })
                    .Replay(1)
                    .AutoConnect();

                // Each trim-boundary change takes one replayed loaded value. Before load that
                // value is false, so the change is dropped rather than queued. After load,
                // playback pauses and seeks to the new boundary. Switch keeps only the newest
                // change.
                Observable.Merge(
                        trimmerDialog
                            .WhenAnyValue(trimmer => trimmer.TrimStartTime)
                            .DistinctUntilChanged(),
                        trimmerDialog
                            .WhenAnyValue(trimmer => trimmer.TrimEndTime)
                            .DistinctUntilChanged()
                    )
                    .Select(time => loaded.Take(1).Where(m => m).Select(_ => time))
                    .Switch()
                    .Subscribe(offset =>
                    {
                        Execute(PlayerAction.Pause);
                        SeekTo(offset);
                    })
                    .DisposeWith(trimmerDisposables);

                // Only the first exit is handled. Playback returns to zero and the boundary
                // subscriptions are disposed before the saved flag is checked.
                trimmerDialog.TrimModeExited
                    .Take(1)
                    .Select(async (saved) =>
                    {
                        SeekTo(TimeSpan.Zero);
                        trimmerDisposables.Dispose();

                        if (saved)
                        {
                            // A saved trim ends the current media.
                            Execute(PlayerAction.EndMedia);

                            return;
                        }

                        // An unsaved exit returns to play mode, reloading only when the entry is
                        // trimmed.
                        await InitializeForPlayModeAsync(
                            loadOrReloadSource: playlistItem.IsTrimmed,
                            playlistItem: playlistItem
                        );
                    })
                    .Subscribe();

                return trimmerDialog;
            }

            /// <summary>
            /// Cases that return consume the event. Cases that break also pass it to the base
            /// handler.
            /// </summary>
            public override void OnPlayerEvent(PlayerEvent ev)
            {
                switch (ev)
                {
                    case PlayerEvent.ReverseRequest:
                        // When this returns true the event is consumed, and the entry does not
                        // change.
                        if (GetDidRestartAfterThreeSeconds())
                        {
                            return;
                        }
                        else if (!((CurrentItem as ICollectionViewModel<IMediaMarkerViewModel>)?.CanSelectPrevious ?? false)
                            && CanSelectPrevious)
                        {
                            SelectPrevious()
                                .PlayerItem
                                .Take(1)
                                .Select(item => item?.PlayerItem)
                                .OfNonnullType()
                                .Subscribe(previousVideo =>
                                {
                                    DisplayToast(
                                        previousVideo.ChildViewModels.Any()
                                            ? previousVideo.ChildViewModels.First().Label
                                            : previousVideo.Title
                                    );
                                });
                            return;
                        }
                        else
                        {
                            break;
                        }

                    case PlayerEvent.ForwardRequest:
                        // Forward mirrors reverse: markers inside the current item take precedence
                        // over moving to the next entry.
                        if (!((CurrentItem as ICollectionViewModel<IMediaMarkerViewModel>)?.CanSelectNext ?? false)
                            && CanSelectNext)
                        {
                            SelectNext()
                                .PlayerItem
                                .Take(1)
                                .Select(item => item?.PlayerItem)
                                .OfNonnullType()
                                .Subscribe(nextVideo =>
                                {
                                    DisplayToast(
                                        nextVideo.ChildViewModels.Any()
                                            ? nextVideo.ChildViewModels.First().Label
                                            : nextVideo.Title
                                    );
                                });
                            return;
                        }
                        else
                        {
                            break;
                        }

                    // Direct previous- and next-video requests skip the marker check. After
                    // moving, they toast the title of CurrentItem.
                    case PlayerEvent.PlaylistPreviousVideoRequest:
                        if (CanSelectPrevious)
                        {
                            SelectPrevious();

                            if (CurrentItem is IPlayerItemViewModel previousVideo)
                            {
                                DisplayToast(previousVideo.Title);
                            }
                        }
                        break;

                    case PlayerEvent.PlaylistNextVideoRequest:
                        if (CanSelectNext)
                        {
                            SelectNext();

                            if (CurrentItem is IPlayerItemViewModel nextVideo)
                            {
                                DisplayToast(nextVideo.Title);
                            }
                        }
                        break;
                }

                base.OnPlayerEvent(ev);
            }

            /// <summary>
            /// Nothing happens when there is no current entry.
            /// </summary>
            protected override void OnEndCurrentMedia()
            {
                var playlistItem = CurrentPlaylistItem?.PlaylistItem;

                if (playlistItem is null)
                {
                    return;
                }

                var action = playlistItem.EndAction;

                // Loop and Shuffle ignore the entry's own end action and always continue.
                if (_playMode == PlayMode.Loop || _playMode == PlayMode.Shuffle)
                {
                    action = PlaylistItemEndAction.Continue;
                }

                switch (action)
                {
                    // Continue moves to the next entry, or ends media when the current entry is
                    // the last.
                    case PlaylistItemEndAction.Continue:
                        if (CanSelectNext)
                        {
                            SelectNext();
                        }
                        else
                        {
                            Execute(PlayerAction.EndMedia);
                        }
                        break;

                    case PlaylistItemEndAction.Freeze:
                        Execute(PlayerAction.EndMedia);
                        break;

                    case PlaylistItemEndAction.Stop:
                        // Stop only clears IsPlaying, with no end-of-media action. End-action
                        // values not listed here do nothing.
                        IsPlaying = false;
                        break;
                }
            }

            /// <summary>
            /// Returns null until the current entry's selectable player item has resolved.
            /// </summary>
            protected override async Task<IPlaylistSelectorViewModel?> CreatePlaylistSelectorViewModelAsync()
            {
                if (_currentSelectablePlayerItem is not ISelectablePlayerItem selectablePlayerItem)
                {
                    return null;
                }

                var output = await _selectorGenerator
                    .CreateAsync(selectablePlayerItem.AddToPlaylist);

                // Once the user finishes choosing a playlist, any marker selection on the current
                // item is cleared, and this happens once.
                output.PlaylistSelectionFinished
                    .Select(_ => CurrentItem)
                    .OfNonnullType()
                    .Select(currentItem => currentItem.ChildViewModels)
                    .Where(markers => markers.HasSelected())
                    .Take(1)
                    .Subscribe(
                        markers => markers.ClearSelected()
                    );

                return output;
            }
        }
    }
}
