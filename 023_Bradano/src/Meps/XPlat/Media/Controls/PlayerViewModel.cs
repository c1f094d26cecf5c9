using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.Meps.XPlat.Media.Extensions;
using Bradano.Meps.XPlat.Media.Interaction;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Services;

namespace Bradano.Meps.XPlat.Media.Controls
{
    /// <summary>
    /// State and commands shared by the Player and its two control sets. Positions are relative to
    /// StartTime. A video reports its position through OnPositionUpdate; an image with a duration
    /// is timed by a PlayerClock once it has loaded. The view does the playing through the
    /// PlayPauseCallback and ControlsCallback interactions and the SeekRequests.
    /// </summary>
    public class PlayerViewModel : ReactiveObject, IPlayer
    {
        /// <summary>
        /// Milliseconds of playback after which visible controls are hidden, when auto-hide is on.
        /// </summary>
        private const int AutoHideDelay = 3000;

        private readonly IScheduler _scheduler;
        private readonly IPowerService _powerService;
        private readonly Subject<TimeSpan> _seekRequests = new Subject<TimeSpan>();
        private readonly Subject<TimeSpan> _cueEvents = new Subject<TimeSpan>();
        private readonly Subject<PlayerEvent> _playerEvents = new Subject<PlayerEvent>();
        private readonly Subject<IMediaSource> _sourceResolutionChanged = new Subject<IMediaSource>();
        private readonly SerialDisposable _clockSubscription = new SerialDisposable();
        private PlayerClock _clock;
        private TimeSpan? _cachedPosition;
        private PlaybackState? _cachedPlaybackState;
        private bool _reportingPosition;

        /// <summary>
        /// A null scheduler times images and auto-hide on the default scheduler; a null power
        /// service leaves the screen lock alone.
        /// </summary>
        public PlayerViewModel(bool controlsVisible, IScheduler scheduler, IPowerService powerService)
        {
            _scheduler = scheduler ?? DefaultScheduler.Instance;
            _powerService = powerService;

            ControlsVisible = controlsVisible;
            SourceResolutions = Enumerable.Empty<IMediaSource>();
            CueTimes = Enumerable.Empty<TimeSpan>();
            AutoPlay = PlayerDefaults.AutoPlay;
            AllowAutoHide = PlayerDefaults.AllowAutoHide;
            AllowControls = PlayerDefaults.AllowControls;
            AllowGestures = PlayerDefaults.AllowGestures;
            AllowKeyboard = PlayerDefaults.AllowKeyboard;
            AllowScreenLock = PlayerDefaults.AllowScreenLock;
            Repeat = PlayerDefaults.Repeat;
            PlaybackRate = PlayerDefaults.PlaybackRate;
            PlaybackRates = PlayerDefaults.PlaybackRates;
            SkipBackDuration = PlayerDefaults.SkipBackDuration;
            SkipForwardDuration = PlayerDefaults.SkipForwardDuration;
            Configuration = PlayerConfiguration.Create();

            SourceChanged = this.ObservableForProperty(q => q.Source).Select(q => q.Value);
            SourceResolutionChanged = _sourceResolutionChanged.AsObservable();
            SourceStateChanged = this.WhenAnyValue(q => q.SourceState);
            PlaybackStateChanged = this.WhenAnyValue(q => q.PlaybackState);
            PlaybackRateChanged = this.WhenAnyValue(q => q.PlaybackRate);
            PositionChanged = this.WhenAnyValue(q => q.Position);
            CueEvents = _cueEvents.AsObservable();
            PlayerEvents = _playerEvents.AsObservable();
            ControlsVisibleChanged = this.WhenAnyValue(q => q.ControlsVisible);
            SeekRequests = _seekRequests.AsObservable();

            PlayPause = ReactiveCommand.CreateFromObservable(() => RequestPlayback(PlaybackState != PlaybackState.Playing));
            SkipBack = ReactiveCommand.Create(() => SkipBy(-SkipBackDuration, PlayerEvent.SkipBack));
            SkipForward = ReactiveCommand.Create(() => SkipBy(SkipForwardDuration, PlayerEvent.SkipForward));
            Previous = ReactiveCommand.Create(() => SkipToChapter(chapters => chapters.Where(t => t < Position).DefaultIfEmpty(TimeSpan.Zero).Last(), PlayerEvent.Previous));
            Next = ReactiveCommand.Create(() => SkipToChapter(chapters => chapters.Where(t => t > Position).Cast<TimeSpan?>().FirstOrDefault(), PlayerEvent.Next));

            this.WhenAnyValue(q => q.Position, q => q.Duration)
                .Select(q => q.Item1.ToTimecodeString())
                .ToPropertyEx(this, q => q.ElapsedTime);
            this.WhenAnyValue(q => q.Position, q => q.Duration)
                .Select(q => "-" + (q.Item2 > q.Item1 ? q.Item2 - q.Item1 : TimeSpan.Zero).ToTimecodeString())
                .ToPropertyEx(this, q => q.RemainingTime);

            // A new source is loading until the view reports it loaded or failed.
            this.WhenAnyValue(q => q.Source)
                .Where(source => source != null)
                .Subscribe(_ => SourceState = SourceState.Loading);

            // A position set from outside (the seek bar) is a seek.
            this.ObservableForProperty(q => q.Position)
                .Where(_ => !_reportingPosition)
                .Subscribe(q => Seek(q.Value));

            // An image shows for its duration, timed by a clock that runs while it plays.
            this.WhenAnyValue(q => q.SourceState)
                .Where(state => state == SourceState.Loaded && Source is ImageSource && Duration > TimeSpan.Zero)
                .Subscribe(_ => StartImageClock());
            this.WhenAnyValue(q => q.PlaybackState)
                .Where(_ => _clock != null)
                .Subscribe(state =>
                {
                    if (state == PlaybackState.Playing)
                    {
                        _clock.Start();
                    }
                    else
                    {
                        _clock.Stop();
                    }
                });

            this.WhenAnyValue(q => q.PlaybackState, q => q.AllowScreenLock)
                .Subscribe(q =>
                {
                    if (q.Item1 == PlaybackState.Playing && !q.Item2)
                    {
                        _powerService?.DisableAutoScreenLock();
                    }
                    else
                    {
                        _powerService?.EnableAutoScreenLock();
                    }
                });

            // Visible controls hide after a while of playback, unless the settings are open.
            this.WhenAnyValue(q => q.PlaybackState, q => q.ControlsVisible, q => q.SettingsVisible, q => q.AllowAutoHide)
                .Throttle(TimeSpan.FromMilliseconds(AutoHideDelay), _scheduler)
                .Where(q => q.Item1 == PlaybackState.Playing && q.Item2 && !q.Item3 && q.Item4)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(_ => ShowControls(false))
                .Subscribe();
        }

        [Reactive]
        public IMediaSource Source { get; set; }

        [Reactive]
        public IEnumerable<IMediaSource> SourceResolutions { get; set; }

        [Reactive]
        public TimeSpan StartTime { get; set; }

        [Reactive]
        public TimeSpan EndTime { get; set; }

        [Reactive]
        public TimeSpan StartOffset { get; set; }

        [Reactive]
        public IEnumerable<TimeSpan> CueTimes { get; set; }

        [Reactive]
        public PlayerCueAction CueAction { get; set; }

        [Reactive]
        public bool AutoPlay { get; set; }

        [Reactive]
        public bool AllowAutoHide { get; set; }

        [Reactive]
        public bool AllowControls { get; set; }

        [Reactive]
        public bool AllowGestures { get; set; }

        [Reactive]
        public bool AllowKeyboard { get; set; }

        [Reactive]
        public bool AllowScreenLock { get; set; }

        [Reactive]
        public bool Repeat { get; set; }

        [Reactive]
        public double PlaybackRate { get; set; }

        [Reactive]
        public double[] PlaybackRates { get; set; }

        [Reactive]
        public int SkipBackDuration { get; set; }

        [Reactive]
        public int SkipForwardDuration { get; set; }

        [Reactive]
        public PlayerConfiguration Configuration { get; set; }

        [Reactive]
        public SourceState SourceState { get; set; }

        [Reactive]
        public PlaybackState PlaybackState { get; set; }

        [Reactive]
        public TimeSpan Duration { get; set; }

        [Reactive]
        public TimeSpan Position { get; set; }

        [Reactive]
        public bool ControlsVisible { get; private set; }

        [ObservableAsProperty]
        public string ElapsedTime { get; }

        [ObservableAsProperty]
        public string RemainingTime { get; }

        public bool HasSourceResolutions => SourceResolutions?.Any() == true;

        public ReactiveCommand<Unit, Unit> Previous { get; }

        public ReactiveCommand<Unit, Unit> Next { get; }

        public ReactiveCommand<Unit, Unit> PlayPause { get; }

        public ReactiveCommand<Unit, Unit> SkipBack { get; }

        public ReactiveCommand<Unit, Unit> SkipForward { get; }

        /// <summary>
        /// Asked to play (true) or pause (false); answers whether the source is playing afterwards.
        /// </summary>
        public Interaction<bool, bool> PlayPauseCallback { get; } = new Interaction<bool, bool>();

        /// <summary>
        /// Asked to show (true) or hide (false) the controls; answers whether they are visible.
        /// </summary>
        public Interaction<bool, bool> ControlsCallback { get; } = new Interaction<bool, bool>();

        /// <summary>
        /// Video positions, relative to StartTime, that the view is asked to seek to.
        /// </summary>
        public IObservable<TimeSpan> SeekRequests { get; }

        public IObservable<IMediaSource> SourceChanged { get; }

        public IObservable<IMediaSource> SourceResolutionChanged { get; }

        public IObservable<SourceState> SourceStateChanged { get; }

        public IObservable<PlaybackState> PlaybackStateChanged { get; }

        public IObservable<double> PlaybackRateChanged { get; }

        public IObservable<TimeSpan> PositionChanged { get; }

        public IObservable<TimeSpan> CueEvents { get; }

        public IObservable<PlayerEvent> PlayerEvents { get; }

        public IObservable<bool> ControlsVisibleChanged { get; }

        [Reactive]
        private bool SettingsVisible { get; set; }

        public void Play() => RequestPlayback(true).Subscribe();

        public void Pause() => RequestPlayback(false).Subscribe();

        /// <summary>
        /// An image's clock is set to the position; a video's view is asked to seek.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            if (Source is ImageSource)
            {
                _clock?.Set(position);
            }
            else
            {
                _seekRequests.OnNext(position);
            }
        }

        public void Reload() => SourceState = SourceState.Reloading;

        public void ResetControls()
        {
            ShowControls(true).Subscribe();
            _playerEvents.OnNext(PlayerEvent.ResetControls);
        }

        /// <summary>
        /// The absolute time the view has sought to.
        /// </summary>
        internal void OnSeekCompleted(TimeSpan time) => OnPositionUpdate(time - StartTime);

        internal void OnPositionUpdate(TimeSpan position)
        {
            _reportingPosition = true;
            try
            {
                Position = position;
            }
            finally
            {
                _reportingPosition = false;
            }
        }

        /// <summary>
        /// The absolute time of a cue the playback has passed; pauses when the cue action says so.
        /// </summary>
        internal void OnCueEvent(TimeSpan time)
        {
            _cueEvents.OnNext(time);
            if (CueAction == PlayerCueAction.Pause)
            {
                Pause();
            }
        }

        /// <summary>
        /// One-finger tap: show or hide the controls; two-finger tap: play or pause; swipe left and
        /// right: skip forward and back.
        /// </summary>
        internal IObservable<Unit> OnGesture(Gesture gesture) => gesture switch
        {
            Gesture.TapOneFinger when AllowControls => ShowControls(!ControlsVisible).Do(_ => _playerEvents.OnNext(PlayerEvent.ToggleControls)),
            Gesture.TapTwoFingers => PlayPause.Execute(),
            Gesture.SwipeLeft => SkipForward.Execute(),
            Gesture.SwipeRight => SkipBack.Execute(),
            _ => Observable.Return(Unit.Default)
        };

        internal void SetCachedPosition() => _cachedPosition = Position;

        internal void SetCachedPlaybackState() => _cachedPlaybackState = PlaybackState;

        /// <summary>
        /// Hands out the cached position once.
        /// </summary>
        internal bool TryGetCachedPosition(out TimeSpan position)
        {
            position = _cachedPosition ?? TimeSpan.Zero;
            var cached = _cachedPosition.HasValue;
            _cachedPosition = null;
            return cached;
        }

        /// <summary>
        /// Hands out the cached playback state once.
        /// </summary>
        internal bool TryGetCachedPlaybackState(out PlaybackState playbackState)
        {
            playbackState = _cachedPlaybackState ?? PlaybackState.Inactive;
            var cached = _cachedPlaybackState.HasValue;
            _cachedPlaybackState = null;
            return cached;
        }

        /// <summary>
        /// The view's player has gone with its surface: nothing is loaded or playing.
        /// </summary>
        internal void ResetPlayerUI()
        {
            PlaybackState = PlaybackState.Inactive;
            SourceState = SourceState.NotLoaded;
        }

        /// <summary>
        /// Clears the state of the previous source before a new one loads. A cached video position
        /// means nothing to an image, so it is dropped for one.
        /// </summary>
        internal void ResetPlayerState(bool isImage)
        {
            _clockSubscription.Disposable = null;
            _clock?.Stop();
            _clock = null;
            OnPositionUpdate(TimeSpan.Zero);
            Duration = TimeSpan.Zero;
            PlaybackState = PlaybackState.Inactive;
            if (isImage)
            {
                _cachedPosition = null;
            }
        }

        internal void OnSourceSelected(IMediaSource source)
        {
            Source = source;
            _sourceResolutionChanged.OnNext(source);
        }

        internal void OnSettingsVisibilityChanged(bool visible) => SettingsVisible = visible;

        private IObservable<Unit> RequestPlayback(bool play) =>
            PlayPauseCallback.Handle(play)
                .Do(playing =>
                {
                    if (playing == play)
                    {
                        _playerEvents.OnNext(play ? PlayerEvent.Play : PlayerEvent.Pause);
                    }
                })
                .Select(_ => Unit.Default);

        private IObservable<Unit> ShowControls(bool show) =>
            ControlsCallback.Handle(show)
                .Do(visible => ControlsVisible = visible)
                .Select(_ => Unit.Default);

        private void SkipBy(int milliseconds, PlayerEvent playerEvent)
        {
            var position = Position + TimeSpan.FromMilliseconds(milliseconds);
            Seek(position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position);
            _playerEvents.OnNext(playerEvent);
        }

        /// <summary>
        /// Chapters are the cue times, relative to StartTime; no chapter found means no seek.
        /// </summary>
        private void SkipToChapter(Func<IEnumerable<TimeSpan>, TimeSpan?> choose, PlayerEvent playerEvent)
        {
            var chapter = choose((CueTimes ?? Enumerable.Empty<TimeSpan>()).Select(t => t - StartTime).OrderBy(t => t));
            if (chapter.HasValue)
            {
                Seek(chapter.Value);
            }

            _playerEvents.OnNext(playerEvent);
        }

        private void StartImageClock()
        {
            _clock = new PlayerClock(Duration, _scheduler);
            _clockSubscription.Disposable = new CompositeDisposable(
                _clock.WhenAnyValue(q => q.Position).ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnPositionUpdate),
                _clock.Ended.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ => PlaybackState = PlaybackState.Completed));
            if (PlaybackState == PlaybackState.Playing)
            {
                _clock.Start();
            }
        }
    }
}
