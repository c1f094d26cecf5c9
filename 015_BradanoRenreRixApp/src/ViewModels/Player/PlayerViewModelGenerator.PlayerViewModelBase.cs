/*
 * The nested abstract base holds the state and behavior shared by player view models: bindable
 * playback settings and flags raised through ReactiveUI, and private fields whose OnNext calls
 * push player actions, seek requests, toasts, playlist selectors and image viewers outward.
 * Position and events reported by the player come in through OnPositionChanged and OnPlayerEvent,
 * which map the position onto the current item's child markers and keep its selected child in
 * sync. SeekTo emits a seek request, briefly raises BlockPositionUpdates and updates the position
 * locally. Adding to a playlist either enters marker selection mode or opens a playlist selector
 * whose first completion exits selection mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using Splat;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Images;
using Bradano.RenreRix.Core.Primitives;
using Bradano.Meps.XPlat.Media;

namespace Bradano.RenreRix.App.ViewModels.Player
{
    public sealed partial class PlayerViewModelGenerator : IPlayerViewModelGenerator
    {
        private abstract partial class PlayerViewModelBase : ReactiveObject, IPlayerViewModel, IDisposable, IEnableLogger
        {
            /// <summary>
            /// Set by SetFocusPlayback to one entry when an end time is given, otherwise to an
            /// empty sequence.
            /// </summary>
            private IEnumerable<TimeSpan> _cueTimes;
            private bool _pauseOnCue;
            private double _playbackRate;
            private bool _allowGestures;
            private bool _allowKeyboard;
            private bool _allowTrimMode;
            private bool _allowViewPicture;
            private TimeSpan _position;
            private bool _isPlaying;
            private bool _hasMediaMarkers;

            public TimeSpan EndTime { get; internal set; }

            public TimeSpan StartOffset { get; internal set; }

            public IEnumerable<TimeSpan> CueTimes
            {
                get => _cueTimes;
                protected set => this.RaiseAndSetIfChanged(ref _cueTimes, value);
            }

            public bool PauseOnCue
            {
                get => _pauseOnCue;
                private set => this.RaiseAndSetIfChanged(ref _pauseOnCue, value);
            }

            public bool AutoPlay { get; internal set; }

            public bool Repeat { get; internal set; }

            public double PlaybackRate
            {
                get => _playbackRate;
                private set => this.RaiseAndSetIfChanged(ref _playbackRate, value);
            }

            public bool AllowGestures
            {
                get => _allowGestures;
                internal set => this.RaiseAndSetIfChanged(ref _allowGestures, value);
            }

            public bool AllowKeyboard
            {
                get => _allowKeyboard;
                internal set => this.RaiseAndSetIfChanged(ref _allowKeyboard, value);
            }

            public bool AllowTrimMode
            {
                get => _allowTrimMode;
                internal set => this.RaiseAndSetIfChanged(ref _allowTrimMode, value);
            }

            public bool AllowViewPicture
            {
                get => _allowViewPicture;
                internal set => this.RaiseAndSetIfChanged(ref _allowViewPicture, value);
            }

            public TimeSpan Position
            {
                get => _position;
                internal set => this.RaiseAndSetIfChanged(ref _position, value);
            }

            public bool IsPlaying
            {
                get => _isPlaying;
                set => this.RaiseAndSetIfChanged(ref _isPlaying, value);
            }

            public bool HasMediaMarkers
            {
                get => _hasMediaMarkers;
                internal set => this.RaiseAndSetIfChanged(ref _hasMediaMarkers, value);
            }

            public bool IsInSelectionMode
            {
                get => _isInSelectionMode;
                private set
                {
                    this.RaiseAndSetIfChanged(ref _isInSelectionMode, value);
                    // Runs after the change is raised and is not skipped when the value is
                    // unchanged, so setting true twice emits EnterSelectionMode twice. Gestures
                    // and keyboard are disabled while selecting and re-enabled on exit.
                    Execute(value ? PlayerAction.EnterSelectionMode : PlayerAction.ExitSelectionMode);
                    AllowGestures = AllowKeyboard = !value;
                }
            }

            public ICommand SelectionAcceptCommand { get; }

            public ICommand SelectionCancelCommand { get; }

            public IObservable<PlayerAction> PlayerActions { get; }

            public IObservable<TimeSpan> SeekRequests { get; }

            public IObservable<string> ToastRequests { get; }

            /// <summary>
            /// Reads the flag that SeekTo sets for 250 ms before it reverts.
            /// </summary>
            public bool BlockPositionUpdates => (bool)_blockPositionUpdates;

            public IPlayerItemViewModel CurrentItem
            {
                get => _currentItem;
                protected set
                {
                    this.RaiseAndSetIfChanged(ref _currentItem, value);
                    // MarkersViewModel depends on the current item, so bindings to it are
                    // refreshed on every assignment.
                    this.RaisePropertyChanged(nameof(MarkersViewModel));
                }
            }

            public ReactiveCommand<Unit, Unit> EndCurrentMedia { get; }

            protected System.Reactive.Disposables.CompositeDisposable Disposables { get; }

            public void Dispose()
            {
                // Also ends the playlist-selection subscription made in
                // ShowAddToPlaylistDialogAsync if it has not fired yet.
                Disposables.Dispose();
            }

            public async Task ShowAddToPlaylistAsync()
            {
                // Pausing and showing controls happen even when there is no current item.
                Execute(PlayerAction.Pause);
                Execute(PlayerAction.ShowControls);

                var item = CurrentItem;
                if (item == null)
                {
                    return;
                }

                // A non-empty item enters selection mode so markers can be picked; only an empty
                // item opens the playlist dialog directly.
                if (!item.IsEmpty)
                {
                    EnterSelectionMode();
                    return;
                }

                await ShowAddToPlaylistDialogAsync();
            }

            public void Execute(PlayerAction action)
            {
                _playerActions.OnNext(action);
            }

            public virtual ITrimmerViewModel ShowTrim()
            {
                // Base behavior for players without trimming; subclasses that support it override
                // this.
                throw new InvalidOperationException("Trim not supported.");
            }

            public virtual void ViewPicture()
            {
                var item = CurrentItem;
                var source = item?.Source;
                if (source == null)
                {
                    return;
                }

                Execute(PlayerAction.Pause);
                // The viewer receives a factory rather than a selector, so the playlist selector
                // is only created if the viewer asks for it.
                var imageViewer = new ImageViewerViewModel(
                    item.Title,
                    source.Source.LocalPath,
                    async () => await CreatePlaylistSelectorViewModelAsync());
                _navigateToImage.OnNext(imageViewer);
            }

            public void SetFocusPlayback(TimeSpan playbackStartTime, TimeSpan playbackEndTime)
            {
                StartOffset = playbackStartTime;
                // A zero end time means no cue. For example, SetFocusPlayback(10s, 25s) gives
                // StartOffset 10s and CueTimes [25s].
                CueTimes = playbackEndTime != TimeSpan.Zero
                    ? new List<TimeSpan> { playbackEndTime }
                    : Enumerable.Empty<TimeSpan>();
            }

            public virtual void OnPlayerEvent(PlayerEvent ev)
            {
                switch (ev)
                {
                    case PlayerEvent.PreviousMarker:
                    {
                        var item = CurrentItem;
                        if (item == null
                            || !item.CanSelectPrevious
                            || !PlayerViewModelEx.TryGetPreviousMarker(item.ChildViewModels, CurrentItem.SelectedChild, out var previous))
                        {
                            return;
                        }

                        // SeekTo takes positions relative to StartTime, so the marker start is
                        // shifted by it. For example, a start of 40s with StartTime 10s seeks to
                        // 30s.
                        SeekTo(previous.Start - StartTime);
                        item.SelectedChild = previous;
                        // The marker label is shown as a toast after the jump.
                        _toastRequests.OnNext(previous.Label);
                        break;
                    }

                    case PlayerEvent.NextMarker:
                    {
                        var item = CurrentItem;
                        if (item == null
                            || !item.CanSelectNext
                            || !PlayerViewModelEx.TryGetNextMarker(item.ChildViewModels, CurrentItem.SelectedChild, out var next))
                        {
                            return;
                        }

                        // Same as the previous-marker case, with the next marker.
                        SeekTo(next.Start - StartTime);
                        item.SelectedChild = next;
                        _toastRequests.OnNext(next.Label);
                        break;
                    }

                    case PlayerEvent.PlaybackEnded:
                        // The end of playback exits the player rather than repeating here.
                        Execute(PlayerAction.Exit);
                        break;
                }
            }

            public void OnPositionChanged(TimeSpan position)
            {
                Position = position;

                var item = CurrentItem;
                // The reported position is relative, so StartTime is added back before the lookup
                // against marker times.
                if (item == null || !PlayerViewModelEx.TryGetMarkersForPosition(item.ChildViewModels, StartTime + position, out var markers))
                {
                    return;
                }

                // Overlapping markers are only logged; the first one is still selected below.
                if (markers.Count > 1)
                {
                    this.Log().Error(
                        "It is impossible to have two markers that contain the same position. Check the data. \r\n                           File: "
                        + Path.GetFileName(Source?.Source.LocalPath) + ", "
                        + markers.First().Label + ", "
                        + markers.Last().Label);
                }

                item.SelectedChild = markers.FirstOrDefault();
            }

            public void SeekTo(TimeSpan position)
            {
                // Position updates are blocked for 250 ms and then reverted, and the request is
                // published before the local position is set.
                _blockPositionUpdates.SetAndRevertAfterDelay(true, TimeSpan.FromMilliseconds(250));
                _seekRequests.OnNext(position);
                // Sets the position straight away, shifted by
                // GlobalConfiguration.FrameSeekAdjustment, so the marker selection follows the
                // seek target without waiting for the player to report back.
                OnPositionChanged(position + GlobalConfiguration.FrameSeekAdjustment);
            }

            public void OnPlaybackRateChanged(double rate)
            {
                // The rate is persisted under the shared settings key, and the toast shows one
                // decimal place: 1.5 becomes "1.5x" and 2 becomes "2.0x".
                _appSettings.AddOrUpdateValue(CurrentPlaybackRateSettingsKey, rate);
                _toastRequests.OnNext($"{rate:F1}x");
            }

            public void OnPreferredResolutionChanged(PlayerMediaSource source)
            {
                var item = CurrentItem;
                if (item == null)
                {
                    return;
                }

                // Stores the key of the resolution entry whose URI matches the chosen source. If
                // none matches, FirstOrDefault yields the key type's default value.
                _appSettings.AddOrUpdateValue(
                    "preferred_streaming_resolution",
                    item.SourceResolutions.FirstOrDefault(entry => entry.Value.Source.AbsoluteUri == source.Source.AbsoluteUri).Key);
            }

            /// <summary>
            /// Checks whether playback is at least 3s into the selected marker, or into the media
            /// when no marker is selected, and seeks back to that start if so. For example, with
            /// marker start 40s and StartTime 10s, position 35s is at least 33s, so it seeks to 30s
            /// and returns true. At position 32s it returns false and does not seek.
            /// </summary>
            protected bool GetDidRestartAfterThreeSeconds()
            {
                var threshold = TimeSpan.FromSeconds(3);
                var selected = CurrentItem?.SelectedChild;
                var didRestart = selected != null
                    ? Position >= selected.Start - StartTime + threshold
                    : Position >= threshold;

                if (didRestart)
                {
                    SeekTo(selected != null ? selected.Start - StartTime : TimeSpan.Zero);
                }

                return didRestart;
            }

            protected void DisplayToast(string message)
            {
                _toastRequests.OnNext(message);
            }

            private async Task ShowAddToPlaylistDialogAsync()
            {
                var playlistSelectorViewModel = await CreatePlaylistSelectorViewModelAsync();
                if (playlistSelectorViewModel == null)
                {
                    return;
                }

                // Take(1) means only the first finished selection exits selection mode, and the
                // subscription is tied to Disposables.
                playlistSelectorViewModel.PlaylistSelectionFinished
                    .Take(1)
                    .Subscribe(_ => ExitSelectionMode())
                    .DisposeWith(Disposables);

                // Children are loaded before the selector is published, so subscribers receive it
                // populated.
                await playlistSelectorViewModel.LoadChildrenAsync();
                _selectPlaylist.OnNext(playlistSelectorViewModel);
            }

            private void EnterSelectionMode()
            {
                IsInSelectionMode = true;
                // With no current item, only the mode flag and its side effects change.
                CurrentItem?.ChildViewModels.EnableSelection();
            }

            private void ExitSelectionMode()
            {
                IsInSelectionMode = false;
                CurrentItem?.ChildViewModels.DisableSelection();
                CurrentItem?.ChildViewModels.ClearSelected();
                // Controls are shown again because entering the add-to-playlist flow had shown
                // them before selection began.
                Execute(PlayerAction.ShowControls);
            }
        }
    }
}
