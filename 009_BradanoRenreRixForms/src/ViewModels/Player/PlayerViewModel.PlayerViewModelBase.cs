/*
 * Base player view model that turns player callbacks into outgoing observable streams: player
 * actions, seek requests, toasts, playlist-selector requests and navigation. It tracks the
 * playhead and keeps the current item's SelectedChild on the marker under it. It keeps CueTimes,
 * and through them CueAction, in step with marker changes. CurrentItem is the shared hub: most
 * methods dereference it, so it must be set before player events, position updates or playlist
 * commands arrive. Each new CurrentItem discards the subscriptions made for the previous one.
 * Disposing the instance ends the subscriptions registered in Disposables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Events;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.ViewModels.Images;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Navigation;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Services.Coaching;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.RenreRix.Userdata.Userdata;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;
using Plugin.Settings.Abstractions;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    public static partial class PlayerViewModel
    {
        abstract partial class PlayerViewModelBase : ReactiveObject, IPlayerViewModel, INavigateTo<IPlayerViewModel>, INavigateTo<IImageViewerViewModel>, IDisposable, IEnableLogger
        {
            [Reactive] public string Title { get; internal set; }
            public IMediaSource Source { get; internal set; }
            public IEnumerable<IMediaSource> SourceResolutions { get; internal set; }
            /// <summary>
            /// Marker start times are absolute, while player positions are relative to StartTime,
            /// so marker times are converted by subtracting StartTime and positions by adding it.
            /// </summary>
            public TimeSpan StartTime { get; internal set; }
            public TimeSpan EndTime { get; internal set; }
            public TimeSpan StartOffset { get; internal set; }
            /// <summary>
            /// Every assignment re-derives CueAction through the constructor's WhenAnyValue
            /// subscription: a non-empty sequence gives Pause and an empty one gives PlayPause.
            /// </summary>
            [Reactive] public IEnumerable<TimeSpan> CueTimes { get; protected set; }
            [Reactive] public PlayerCueAction CueAction { get; private set; }
            public bool AutoPlay { get; internal set; }
            public bool Repeat { get; internal set; }
            [Reactive] public double PlaybackRate { get; private set; }
            [Reactive] public bool AllowGestures { get; internal set; }
            [Reactive] public bool AllowKeyboard { get; internal set; }
            [Reactive] public bool AllowTrimMode { get; internal set; }
            [Reactive] public TimeSpan Position { get; internal set; }
            [Reactive] public bool IsPlaying { get; internal set; }
            [Reactive] public bool HasMediaMarkers { get; internal set; }
            /// <summary>
            /// The setter publishes the Enter or Exit action even when the value is unchanged,
            /// because only the change notification is guarded. While selecting, it turns off both
            /// gestures and keyboard input.
            /// </summary>
            public bool IsInSelectionMode
            {
                get => _isInSelectionMode;
                private set
                {
                    this.RaiseAndSetIfChanged(ref _isInSelectionMode, value);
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
            /// The flag is true for 250 ms after each SeekTo call and false otherwise.
            /// </summary>
            public bool BlockPositionUpdates => (bool)_blockPositionUpdates;
            /// <summary>
            /// MarkersViewModel returns the same backing field, so it is re-raised here to keep
            /// bindings to it current.
            /// </summary>
            public IPlayerItemViewModel CurrentItem
            {
                get => _currentItem;
                protected set
                {
                    this.RaiseAndSetIfChanged(ref _currentItem, value);
                    this.RaisePropertyChanged(nameof(MarkersViewModel));
                }
            }
            public IObservable<IPlayerViewModel> NavigateToReference { get; }
            public IObservable<IImageViewerViewModel> NavigateToImage { get; }

            protected CompositeDisposable Disposables { get; }
            SourceState SourceState { get; set; }

            IObservable<IPlayerViewModel> INavigateTo<IPlayerViewModel>.NavigateTo => NavigateToReference;
            IObservable<IImageViewerViewModel> INavigateTo<IImageViewerViewModel>.NavigateTo => NavigateToImage;
            public IObservable<IPlaylistSelectorViewModel> SelectPlaylistRequested => _selectPlaylistSubject;
            public ICollectionViewModel<IMediaMarkerViewModel> MarkersViewModel => _currentItem;

            /// <summary>
            /// Wires every stream and subscription once; later calls only push values into these
            /// subjects.
            /// </summary>
            internal PlayerViewModelBase(IEventAggregator eventAggregator, ISettings appSettings)
            {
                _selectPlaylistSubject = new Subject<IPlaylistSelectorViewModel>();
                _navigateToReferenceSubject = new Subject<IPlayerViewModel>();
                _navigateToImageSubject = new Subject<IImageViewerViewModel>();

                CueTimes = Enumerable.Empty<TimeSpan>();

                Disposables = new CompositeDisposable();

                _eventAggregator = eventAggregator;
                _appSettings = appSettings;

                // A replay subject, so views that subscribe late still receive every action
                // executed before they subscribed; the other subjects drop values emitted with no
                // subscriber.
                _playerActionsSubject = new ReplaySubject<PlayerAction>();
                PlayerActions = _playerActionsSubject.AsObservable();

                _seekRequestsSubject = new Subject<TimeSpan>();
                SeekRequests = _seekRequestsSubject.AsObservable();

                _toastRequestsSubject = new Subject<string>();
                ToastRequests = _toastRequestsSubject.AsObservable();

                _blockPositionUpdates = new ThreadSafeBoolean(false);

                // Any tab navigation pauses playback; the subscription lives until Dispose.
                _eventAggregator.GetEvent<TabbedNavigationEvent<NavigationPage>>().Subscribe(_ => Execute(PlayerAction.Pause)).DisposeWith(Disposables);

                // Accepting a marker selection opens the playlist dialog, and cancelling leaves
                // selection mode without adding anything.
                SelectionAcceptCommand = new Command(async () => await ShowAddToPlaylistDialogAsync());
                SelectionCancelCommand = new Command(() => ExitSelectionMode());

                NavigateToReference = _navigateToReferenceSubject.AsObservable();
                NavigateToImage = _navigateToImageSubject.AsObservable();
	        // Restores the last persisted rate, falling back to 1.0 when nothing is stored.
	        PlaybackRate = _appSettings.GetValueOrDefaultSafely(CurrentPlaybackRateKey, 1.0);

                // Both groups are cleared on each CurrentItem change, so handlers from the
                // previous item stop firing. The second group holds the collection-change hookup
                // and the cleanup of the previous item's children.
                CompositeDisposable currentItemDisposables = new CompositeDisposable();
                CompositeDisposable referenceMarkerNavDisposables = new CompositeDisposable();

                // WhenAnyValue emits the current value immediately, so CueAction starts as
                // PlayPause from the empty CueTimes set above.
                this.WhenAnyValue(vm => vm.CueTimes)
                    .Subscribe(cueTimes =>
                    {
                        CueAction = cueTimes.Any() ? PlayerCueAction.Pause : PlayerCueAction.PlayPause;
                    });

                // Clear current item disposables every time a new one is set
                this
                    .ObservableForProperty(x => x.CurrentItem)
                    .Select(x => x.Value)
                    .Subscribe(playerItem =>
                    {
                        // Clearing referenceMarkerNavDisposables detaches the handler from the
                        // previous item's children and then clears that collection.
                        currentItemDisposables.Clear();
                        referenceMarkerNavDisposables.Clear();

                        // Reacts only the first time the selection moves to an unfocused marker.
                        // It then restores focus on every unfocused marker and drops all cue
                        // times; Take(1) ends the subscription afterwards.
                        playerItem
                            .ObservableForProperty(x => x.SelectedChild)
                            .Select(x => x.Value)
                            .Where(selected => selected?.IsUnfocused ?? false)
                            .Take(1)
                            .Subscribe(selected =>
                            {
                                // The `as` cast turns children that are not MediaMarkerViewModel
                                // into null, and the null-conditional filter skips them.
                                foreach (var marker in playerItem.ChildViewModels.Select(child => child as MediaMarkerViewModel).Where(marker => marker?.IsUnfocused ?? false))
                                {
                                    marker.IsUnfocused = false;
                                }
                                CueTimes = Enumerable.Empty<TimeSpan>();
                            })
                            .DisposeWith(currentItemDisposables);

                        // Setup an observable pattern to watch for reference marker navigation
                        playerItem
                            .WhenAnyValue(x => x.ChildViewModels)
                            .Where(markers => markers.Any())
                            .Take(1)
                            .Subscribe(markers =>
                            {
                                // Builds a handler that closes over this item and its marker list,
                                // so it always reads that item's current SelectedChild.
                                NotifyCollectionChangedEventHandler SubscribeForChanges() => (sender, args) =>
                                {
                                    // With no selected marker there is nothing to cue against, so
                                    // the change is ignored.
                                    if (playerItem.SelectedChild == null) return;
                                    switch (args.Action)
                                    {
                                        case NotifyCollectionChangedAction.Add:
                                            // For example, with the selected marker at 10s and
                                            // markers starting at 5s, 10s, 20s and 30s, next is
                                            // 20s. When no later start exists, FirstOrDefault
                                            // yields TimeSpan.Zero, and CueTimes is left
                                            // unchanged.
                                            var startTimes = markers.Select(marker => marker.Start);
                                            // new start time will never be prev, will be between current and next
                                            var next = startTimes.FirstOrDefault(start => start > playerItem.SelectedChild.Start);

                                            if (!next.Equals(default)) CueTimes = new List<TimeSpan>{next};
                                            break;

                                        case NotifyCollectionChangedAction.Remove:
                                            // The cue is the selected marker's start in player
                                            // time. For example, StartTime 60s and a selected
                                            // start of 75s give a cue at 15s.
                                            var cueTime = playerItem.SelectedChild.Start - StartTime;
                                            CueTimes = new List<TimeSpan>{ cueTime };
                                            break;

                                        case NotifyCollectionChangedAction.Move:
                                        case NotifyCollectionChangedAction.Replace:
                                        // Bulk or reordering changes make a single cue ambiguous,
                                        // so all cues are dropped.
                                        case NotifyCollectionChangedAction.Reset:
                                            CueTimes = Enumerable.Empty<TimeSpan>();
                                            break;
                                        default:
                                            // Only action values outside the defined enumeration
                                            // reach this branch.
                                            throw new ArgumentOutOfRangeException(nameof(args.Action), args.Action, null);
                                    }
                                };

                                var children = playerItem.ChildViewModels;

                                // Collections without change notifications get no cue tracking.
                                if (children is INotifyCollectionChanged collectionChanged)
                                {
                                    var changed = SubscribeForChanges();
                                    collectionChanged.CollectionChanged += changed;
                                    // CompositeDisposable disposes in insertion order, so the
                                    // handler is detached before children.Clear() runs. Clearing
                                    // therefore does not re-enter the Reset branch.
                                    Disposable.Create(() => collectionChanged.CollectionChanged -= changed).DisposeWith(referenceMarkerNavDisposables);
                                    Disposable.Create(() => children.Clear()).DisposeWith(referenceMarkerNavDisposables);
                                }
                            })
                            .DisposeWith(currentItemDisposables);
                    })
                    .DisposeWith(Disposables);
            }

            /// <summary>
            /// Ends every subscription in Disposables, including the per-item ones chained to it;
            /// the subjects themselves are not completed.
            /// </summary>
            public void Dispose() => Disposables.Dispose();

            /// <summary>
            /// Pauses and resets the controls first. For an item with content, it switches to
            /// marker selection, and the playlist dialog opens later from SelectionAcceptCommand.
            /// An empty item goes straight to the dialog.
            /// </summary>
            public async Task ShowAddToPlaylistAsync()
            {
                Execute(PlayerAction.Pause);
                Execute(PlayerAction.ResetControls);

                if (!CurrentItem.IsEmpty)
                {
                    EnterSelectionMode();
                    return;
                }

                await ShowAddToPlaylistDialogAsync();
            }

            /// <summary>
            /// Pauses playback and then publishes one coaching-tip event carrying three animated
            /// tips: play/pause, next/previous marker and playback speed.
            /// </summary>
            public void ShowCoachingTips()
            {
                Execute(PlayerAction.Pause);

                _eventAggregator
                    .GetEvent<CoachingTipTriggeredEvent<IReadOnlyList<CoachingTipPresentationPayloadLottie>>>()
                    .Publish(
                        new CoachingTip<IReadOnlyList<CoachingTipPresentationPayloadLottie>>(
                            CoachingTipTrigger.UserInVideoPlayerRequestsCoaching,
                            new List<CoachingTipPresentationPayloadLottie>
                            {
                                new CoachingTipPresentationPayloadLottie(
                                    AppResources.message_coaching_play_pause,
                                    AppResources.message_coaching_play_pause_description,
                                    ResourcePathExtension.ToPlatformPath("coach_play.json")),
                                new CoachingTipPresentationPayloadLottie(
                                    AppResources.message_coaching_next_prev_marker,
                                    AppResources.message_coaching_next_prev_marker_description,
                                    ResourcePathExtension.ToPlatformPath("coach_nextprev.json")),
                                new CoachingTipPresentationPayloadLottie(
                                    AppResources.message_coaching_change_speed,
                                    AppResources.message_coaching_change_speed_description,
                                    ResourcePathExtension.ToPlatformPath("coach_speed.json")),
                            },
                            true));
            }

            /// <summary>
            /// Every action, including selection-mode changes and pauses, flows through this single
            /// replay subject.
            /// </summary>
            public void Execute(PlayerAction action) => _playerActionsSubject.OnNext(action);

            /// <summary>
            /// Trimming is unsupported here; subclasses that allow it override this method.
            /// </summary>
            public virtual ITrimmerViewModel ShowTrim()
            {
                throw new InvalidOperationException("Trim not supported.");
            }

            /// <summary>
            /// A zero start and zero end together mean no focus range, so nothing changes. For
            /// example, (30s, 45s) sets StartOffset to 30s and CueTimes to [45s], which makes
            /// CueAction Pause.
            /// </summary>
            public void SetFocusPlayback(TimeSpan playbackStartTime, TimeSpan playbackEndTime)
            {
                if (playbackStartTime == TimeSpan.Zero
                    && playbackEndTime == TimeSpan.Zero)
                {
                    return;
                }

                StartOffset = playbackStartTime;
                CueTimes = new List<TimeSpan>{ playbackEndTime };
            }

            /// <summary>
            /// For example, a marker starting at 75s with StartTime 60s maps to player time 15s.
            /// </summary>
            TimeSpan GetMarkerTimeForPlayer(TimeSpan markerStartTime) => markerStartTime - StartTime;

            /// <summary>
            /// Previous and Next are ignored when their guard fails. SeekTo first reports the new
            /// position, which may select a marker, and the explicit assignment then pins the
            /// intended one before its label is toasted.
            /// </summary>
            public virtual void OnPlayerEvent(PlayerEvent ev)
            {
                switch (ev)
                {
                    case PlayerEvent.Previous when CurrentItem.CanSelectPrevious && CurrentItem.ChildViewModels.TryGetPreviousMarker(CurrentItem.SelectedChild, out var previous):
                        SeekTo(GetMarkerTimeForPlayer(previous.Start));
                        CurrentItem.SelectedChild = previous;
                        _toastRequestsSubject.OnNext(previous.Label);
                        break;

                    case PlayerEvent.Next when CurrentItem.CanSelectNext && CurrentItem.ChildViewModels.TryGetNextMarker(CurrentItem.SelectedChild, out var next):
                        SeekTo(GetMarkerTimeForPlayer(next.Start));
                        CurrentItem.SelectedChild = next;
                        _toastRequestsSubject.OnNext(next.Label);
                        break;

                    // The end of playback asks the view to exit the player.
                    case PlayerEvent.PlaybackFinished:
                        Execute(PlayerAction.Exit);
                        break;
                }
            }

            /// <summary>
            /// Persists the quality key whose entry maps to the chosen source. With no match,
            /// FirstOrDefault yields the default key.
            /// </summary>
            public void OnSourceResolutionChanged(VideoSource source)
            {
                _appSettings.AddOrUpdateValue("preferred_streaming_resolution", CurrentItem.SourceResolutions.FirstOrDefault(entry => entry.Value == source).Key);
            }

            public void OnSourceStateChanged(SourceState source)
            {
                SourceState = source;
            }

            /// <summary>
            /// States other than Playing and Paused leave IsPlaying unchanged.
            /// </summary>
            public virtual void OnPlaybackStateChanged(PlaybackState state)
            {
                switch (state)
                {
                    case PlaybackState.Playing:
                        IsPlaying = true;
                        break;
                    case PlaybackState.Paused:
                        IsPlaying = false;
                        break;
                }
            }

            /// <summary>
            /// The lookup uses absolute time; for example, StartTime 60s and position 5s search
            /// markers at 65s. When no marker contains that time, SelectedChild keeps its previous
            /// value.
            /// </summary>
            public void OnPositionChanged(TimeSpan position)
            {
                Position = position;

                if (CurrentItem.ChildViewModels.TryGetMarkersForPosition(StartTime + position, out var markers))
                {
                    // Overlapping markers are logged with the first and last labels, and the first
                    // marker still wins.
                    if (markers.Count > 1)
                    {
                        this.Log().Error($@"It is impossible to have two markers that contain the same position. Check the data. 
                           File: {Path.GetFileName(Source.Path)}, {markers.First().Label}, {markers.Last().Label}");
                    }
                    CurrentItem.SelectedChild = markers.FirstOrDefault();
                }
            }

            /// <summary>
            /// The flag exposed by BlockPositionUpdates is set for 250 ms before the request is
            /// emitted; it then reverts on its own.
            /// </summary>
            public void SeekTo(TimeSpan position)
            {
                _blockPositionUpdates.SetAndRevertAfterDelay(true, TimeSpan.FromMilliseconds(250));

                _seekRequestsSubject.OnNext(position);
                // Immediately report new position after seek
                OnPositionChanged(position + GlobalConfiguration.FrameSeekAdjustment);
            }

            /// <summary>
            /// Persists the rate for the next session and toasts it with one decimal, for example
            /// 1.5 as "1.5x" and 2 as "2.0x".
            /// </summary>
            public void OnPlaybackRateChanged(double rate)
            {
                _appSettings.AddOrUpdateValue(CurrentPlaybackRateKey, rate);
                _toastRequestsSubject.OnNext($"{rate:F1}x");
            }

            /// <summary>
            /// Restarts the current marker, or the whole item when no marker is selected, once the
            /// playhead is at least SkipThreshold past that start. For example, with a marker at
            /// player time 10s, any position at or beyond 10s plus SkipThreshold seeks back to 10s
            /// and returns true. A false result lets the caller move to the previous marker
            /// instead.
            /// </summary>
            protected bool GetDidRestartAfterThreeSeconds()
            {
                var currentMarker = CurrentItem.SelectedChild;
                var requestRestart = currentMarker != null ? Position >= currentMarker.Start - StartTime + SkipThreshold : Position >= SkipThreshold;
                if (requestRestart)
                {
                    var seekPosition = currentMarker != null ? currentMarker.Start - StartTime : TimeSpan.Zero;
                    SeekTo(seekPosition);
                }

                return requestRestart;
            }

            /// <summary>
            /// Lets subclasses reuse the toast stream.
            /// </summary>
            protected void DisplayToast(string message) => _toastRequestsSubject.OnNext(message);

            /// <summary>
            /// A null selector means there is nothing to show. Selection mode ends once the first
            /// selection finishes. Children are loaded before the selector is published, so
            /// subscribers receive it populated.
            /// </summary>
            async Task ShowAddToPlaylistDialogAsync()
            {
                var playlistSelectorViewModel = await CreatePlaylistSelectorViewModelAsync();
                if (playlistSelectorViewModel == null) return;

                // exit marker selection when playlist is selected.
                playlistSelectorViewModel.PlaylistSelectionFinished
                    .Take(1)
                    .Subscribe(_ => ExitSelectionMode())
                    .DisposeWith(Disposables);
                await playlistSelectorViewModel.LoadChildrenAsync();
                _selectPlaylistSubject.OnNext(playlistSelectorViewModel);
            }

            /// <summary>
            /// The IsInSelectionMode setter emits its action and locks input before markers become
            /// selectable.
            /// </summary>
            void EnterSelectionMode()
            {
                IsInSelectionMode = true;
                CurrentItem.ChildViewModels.EnableSelection();
            }

            /// <summary>
            /// Besides leaving the mode, this clears chosen markers so the next selection starts
            /// empty.
            /// </summary>
            void ExitSelectionMode()
            {
                IsInSelectionMode = false;
                CurrentItem.ChildViewModels.DisableSelection();
                CurrentItem.ChildViewModels.ClearSelected();
            }
        }
    }
}
