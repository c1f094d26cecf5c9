/*
 * Hosts media playback inside an Android FrameLayout. A single MediaPlayer renders video onto a
 * texture view, Glide loads still images into an ImageView, and a PlayerViewModel holds the state;
 * the public properties, observables and commands all forward to that view model. Init inflates
 * the layout and builds the view model, but nothing loads until the view is activated and its
 * surface is available; after that, a change of Source or a Reloading state runs LoadSource, which
 * resets the previous media and hands off to the image or video loader. Video loading is
 * asynchronous: a one-shot Prepared handler sizes the surface, computes the clipped duration,
 * seeks, registers cues and marks the source Loaded. Player events (position ticks, cues,
 * completion, errors) and view-model interactions (play/pause, controls, seeks, gestures) are
 * bridged with Rx and handled on the main thread, and destroying the surface stops and resets the
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using ReactiveUI;
using Splat;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Syrevia.MediaPlayerExtended;
using Syrevia.MediaPlayerExtended.Extensions;
using static Syrevia.MediaPlayerExtended.MediaPlayer;
using Bradano.Meps.XPlat.Media.Extensions;
using Bradano.Meps.XPlat.Media.Interaction;
using Bradano.Meps.XPlat.Media.Listeners;
using Bradano.Meps.XPlat.Media.Models;
using Bradano.Meps.XPlat.Media.Services;
using Bradano.Meps.XPlat.Media.Parser;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class Player : FrameLayout, IViewFor<PlayerViewModel>, IPlayer, IEnableLogger
    {
        /// <summary>
        /// Milliseconds. The same value sets the interval of the position polling timer and the
        /// fade duration used by ControlsCallback.
        /// </summary>
        private const int PositionDelay = 250;

        private readonly PowerService _powerService;

        /// <summary>
        /// The video render target. Its SurfaceAvailable and SurfaceDestroyed streams gate all
        /// player wiring in Init.
        /// </summary>
        private PlayerTextureView _playerSurface;
        private ImageView _imageView;
        private PlayerImageControls _imageControls;
        private PlayerVideoControls _videoControls;
        private ProgressBar _loadingIndicator;
        /// <summary>
        /// One instance is created in Init and reused for every source; LoadSource calls Reset on
        /// it between loads instead of creating a new player.
        /// </summary>
        private MediaPlayer _mediaPlayer;

        /// <summary>
        /// The source handled by the last LoadSource call. While it is null, no earlier media
        /// exists to tear down, so LoadSource skips the reset step.
        /// </summary>
        private IMediaSource _source;
        /// <summary>
        /// The one-shot Prepared subscription of the current video load. It is disposed before each
        /// new load so a pending handler from a previous source cannot run against the new one.
        /// </summary>
        private IDisposable _preparedListener;

        /// <summary>
        /// Runtime constructor for wrapping an existing Java peer. It does not call Init, so no
        /// views, media player or view model are set up through this path.
        /// </summary>
        public Player(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public Player(Context context) : this(context, null)
        {
        }
        
        public Player(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        /// <summary>
        /// The context must be an Activity: the cast for PowerService throws InvalidCastException
        /// for any other Context, for example an application context.
        /// </summary>
        public Player(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            _powerService = new PowerService((Android.App.Activity)context);
            Init(attrs);
        }

        /// <summary>
        /// Created in Init. Every forwarding member below dereferences it, so those members require
        /// Init to have run.
        /// </summary>
        public PlayerViewModel ViewModel { get; set; }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (PlayerViewModel) value;
        }

        /// <summary>
        /// Each property from here to Configuration only reads or writes the matching view-model
        /// property; the view reacts to the changes through the WhenAnyValue subscriptions in Init.
        /// </summary>
        public IMediaSource Source
        {
            get => ViewModel.Source;
            set => ViewModel.Source = value;
        }

        public IEnumerable<IMediaSource> SourceResolutions
        {
            get => ViewModel.SourceResolutions;
            set => ViewModel.SourceResolutions = value;
        }

        public TimeSpan StartTime
        {
            get => ViewModel.StartTime;
            set => ViewModel.StartTime = value;
        }
        
        public TimeSpan EndTime
        {
            get => ViewModel.EndTime;
            set => ViewModel.EndTime = value;
        }

        public TimeSpan StartOffset
        {
            get => ViewModel.StartOffset;
            set => ViewModel.StartOffset = value;
        }

        public IEnumerable<TimeSpan> CueTimes
        {
            get => ViewModel.CueTimes;
            set => ViewModel.CueTimes = value;
        }

        public PlayerCueAction CueAction
        {
            get => ViewModel.CueAction;
            set => ViewModel.CueAction = value;
        }

        public bool AutoPlay
        {
            get => ViewModel.AutoPlay;
            set => ViewModel.AutoPlay = value;
        }

        public bool AllowAutoHide
        {
            get => ViewModel.AllowAutoHide;
            set => ViewModel.AllowAutoHide = value;
        }

        public bool AllowControls
        {
            get => ViewModel.AllowControls;
            set => ViewModel.AllowControls = value;
        }

        public bool AllowGestures
        {
            get => ViewModel.AllowGestures;
            set => ViewModel.AllowGestures = value;
        }

        public bool AllowKeyboard
        {
            get => ViewModel.AllowKeyboard;
            set => ViewModel.AllowKeyboard = value;
        }

        public bool AllowScreenLock
        {
            get => ViewModel.AllowScreenLock;
            set => ViewModel.AllowScreenLock = value;
        }

        public bool Repeat
        {
            get => ViewModel.Repeat;
            set => ViewModel.Repeat = value;
        }

        public double PlaybackRate
        {
            get => ViewModel.PlaybackRate;
            set => ViewModel.PlaybackRate = value;
        }

        public double[] PlaybackRates
        {
            get => ViewModel.PlaybackRates;
            set => ViewModel.PlaybackRates = value;
        }

        public int SkipBackDuration
        {
            get => ViewModel.SkipBackDuration;
            set => ViewModel.SkipBackDuration = value;
        }

        public int SkipForwardDuration
        {
            get => ViewModel.SkipForwardDuration;
            set => ViewModel.SkipForwardDuration = value;
        }

        public PlayerConfiguration Configuration
        {
            get => ViewModel.Configuration;
            set => ViewModel.Configuration = value;
        }

        /// <summary>
        /// These streams are the view model's own, returned as they are, so subscribers see
        /// whatever the view model publishes, including values raised by this view's handlers.
        /// </summary>
        public IObservable<IMediaSource> SourceChanged => ViewModel.SourceChanged;

        public IObservable<IMediaSource> SourceResolutionChanged => ViewModel.SourceResolutionChanged;

        public IObservable<SourceState> SourceStateChanged => ViewModel.SourceStateChanged;

        public IObservable<PlaybackState> PlaybackStateChanged => ViewModel.PlaybackStateChanged;

        public IObservable<double> PlaybackRateChanged => ViewModel.PlaybackRateChanged;

        public IObservable<TimeSpan> PositionChanged => ViewModel.PositionChanged;

        public IObservable<TimeSpan> CueEvents => ViewModel.CueEvents;

        public IObservable<PlayerEvent> PlayerEvents => ViewModel.PlayerEvents;

        public IObservable<bool> ControlsVisibleChanged => ViewModel.ControlsVisibleChanged;

        public void Play() => ViewModel.Play();

        public void Pause() => ViewModel.Pause();

        public void Seek(TimeSpan position) => ViewModel.Seek(position);

        public void Reload() => ViewModel.Reload();

        public void ResetControls() => ViewModel.ResetControls();

        /// <summary>
        /// Setup happens in two stages. The view tree, media player and view model are built at
        /// once, while every subscription waits for activation and then for a surface, and all of
        /// them are disposed with the activation's CompositeDisposable.
        /// </summary>
        private void Init(IAttributeSet attrs = null)
        {
            Inflate(Context, Resource.Layout.player_layout, this);

            _playerSurface = FindViewById<PlayerTextureView>(Resource.Id.playerSurface);
            _imageView = FindViewById<ImageView>(Resource.Id.imageView);
            _imageControls = FindViewById<PlayerImageControls>(Resource.Id.imageControls);
            _videoControls = FindViewById<PlayerVideoControls>(Resource.Id.videoControls);
            _loadingIndicator = FindViewById<ProgressBar>(Resource.Id.loadingIndicator);

            _mediaPlayer = new MediaPlayer();

            ViewModel = new PlayerViewModel(true, null, _powerService);

            // Both control views share this view model, so commands from either control reach the
            // same state this view binds to.
            _imageControls.ViewModel = _videoControls.ViewModel = ViewModel;

            // Applied once before activation; the Configuration subscription inside activation
            // applies it again when the configuration changes.
            SetControlsHeight();

            this.WhenActivated(disposable =>
            {
                _playerSurface.SurfaceAvailable.Subscribe(surface =>
                {
                    // The surface is attached before any source subscription, so a video prepared
                    // by LoadSource already has a render target.
                    _mediaPlayer.SetSurface(surface);

                    // WhenAnyValue emits the current value at subscription, so a source set before
                    // the surface existed is loaded right away. LoadSource ignores null.
                    this.WhenAnyValue(q => q.ViewModel.Source)
                        .Subscribe(source => LoadSource(disposable))
                        .DisposeWith(disposable);


                    // Reloading loads the same Source again. Because _source is already set,
                    // LoadSource first resets the view-model state and the media player.
                    this.WhenAnyValue(q => q.ViewModel.SourceState)
                        .Where(state => state == SourceState.Reloading)
                        .Subscribe(state => LoadSource(disposable))
                        .DisposeWith(disposable);

                    // The view model keeps a double, while the player takes a float; the initial
                    // emission also applies the starting rate.
                    this.WhenAnyValue(q => q.ViewModel.PlaybackRate)
                        .Subscribe(playbackRate => _mediaPlayer.PlaybackSpeed = (float) playbackRate)
                        .DisposeWith(disposable);

                    // Only the control set that matches the current source type follows
                    // AllowControls. With a null or unknown source, both sets are hidden whatever
                    // the flag is.
                    this.WhenAnyValue(q => q.ViewModel.AllowControls)
                        .Select(allow => allow ? ViewStates.Visible : ViewStates.Invisible)
                        .Subscribe(visibility =>
                        {
                            switch (ViewModel.Source)
                            {
                                case VideoSource _:
                                    _videoControls.Visibility = visibility;

                                    break;
                                case ImageSource _:
                                    _imageControls.Visibility = visibility;

                                    break;
                                default:
                                    _videoControls.Visibility = _imageControls.Visibility = ViewStates.Invisible;

                                    break;
                            }
                        })
                        .DisposeWith(disposable);

                    // Runs SetControlsHeight again on each configuration value, including the
                    // first one emitted.
                    this.WhenAnyValue(q => q.Configuration)
                        .Subscribe(offset => SetControlsHeight())
                        .DisposeWith(disposable);

                    // SourceState.Loaded

                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.SourceState,
                            view => view._playerSurface.Visibility,
                            sourceState => sourceState == SourceState.Loaded ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // SourceState.Loading

                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.SourceState,
                            view => view._loadingIndicator.Visibility,
                            sourceState => sourceState == SourceState.Loading ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // Content

                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.Source,
                            view => view._imageView.Visibility,
                            source => source is ImageSource ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // This binding and the SourceState binding above both write the surface's
                    // Visibility; whichever emits later decides the value.
                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.Source,
                            view => view._playerSurface.Visibility,
                            source => source is VideoSource ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // Controls
                    
                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.Source,
                            view => view._imageControls.Visibility,
                            source => source is ImageSource && ViewModel.AllowControls ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // AllowControls is read only when Source changes. Later changes of the flag
                    // are handled by the AllowControls subscription above.
                    this.OneWayBind(ViewModel,
                            viewModel => viewModel.Source,
                            view => view._videoControls.Visibility,
                            source => source is VideoSource && ViewModel.AllowControls ? ViewStates.Visible : ViewStates.Invisible)
                        .DisposeWith(disposable);

                    // Interactions

                    ViewModel.PlayPauseCallback.RegisterHandler(interaction =>
                    {
                        // The interaction input is the requested playing state, and the output
                        // reports the resulting one. Until the source is Loaded, every request
                        // answers false and changes nothing.
                        if (ViewModel.SourceState != SourceState.Loaded)
                        {
                            interaction.SetOutput(false);

                            return;
                        }

                        // For video that is already in the requested state, the request is echoed
                        // back without calling the player or touching PlaybackState.
                        if (ViewModel.Source is VideoSource && interaction.Input == _mediaPlayer.TryIsPlaying(this))
                        {
                            interaction.SetOutput(interaction.Input);

                            return;
                        }

                        if (interaction.Input)
                        {
                            if (ViewModel.Source is VideoSource)
                            {
                                // After completion, playback restarts from the segment start. For
                                // example, with StartTime 10 s the player seeks to 10000 ms before
                                // TryStart.
                                if (ViewModel.PlaybackState == PlaybackState.Completed)
                                {
                                    _mediaPlayer.TrySeekTo((int)ViewModel.StartTime.TotalMilliseconds, this);
                                }

                                _mediaPlayer.TryStart(this);
                            }

                            // Image sources have no media player involvement: playing or pausing
                            // an image only changes PlaybackState.
                            ViewModel.PlaybackState = PlaybackState.Playing;

                            interaction.SetOutput(true);
                        }
                        else
                        {
                            if (ViewModel.Source is VideoSource)
                            {
                                _mediaPlayer.TryPause(this);
                            }

                            ViewModel.PlaybackState = PlaybackState.Paused;

                            interaction.SetOutput(false);
                        }
                    })
                    .DisposeWith(disposable);

                    ViewModel.ControlsCallback.RegisterHandler(interaction =>
                    {
                        // Chooses the video controls for a video source and the image controls
                        // otherwise, including when there is no source.
                        var controls = ViewModel.Source is VideoSource ? (View)_videoControls : _imageControls;

                        if (interaction.Input)
                        {
                            // Made visible before the fade-in starts so the alpha animation can be
                            // seen. When hiding, visibility switches to Invisible only in the end
                            // action, after the fade-out has finished.
                            controls.Visibility = ViewStates.Visible;

                            controls.Animate()
                                .Alpha(1)
                                .SetDuration(PositionDelay);

                            interaction.SetOutput(true);
                        }
                        else
                        {
                            controls.Animate()
                                .Alpha(0)
                                .SetDuration(PositionDelay)
                                .WithEndAction(new Java.Lang.Runnable(() => { controls.Visibility = ViewStates.Invisible; }));

                            interaction.SetOutput(false);
                        }
                    })
                    .DisposeWith(disposable);

                    // Seek positions are relative to the segment start and apply only to a loaded
                    // video. Each one gets GlobalConfiguration.FrameSeekAdjustment added and is
                    // then offset by StartTime; for example, StartTime 30 s and a request of 5 s
                    // seek to 35 s plus the adjustment. OnSeekCompleted receives the absolute time
                    // and is called only when TrySeekTo returns true.
                    ViewModel.SeekRequests
                        .Where(q => (ViewModel.Source is VideoSource) && ViewModel.SourceState == SourceState.Loaded)
                        .Select(position => position + GlobalConfiguration.FrameSeekAdjustment)
                        .Subscribe(position =>
                        {
                            // The request has already been shifted by the frame adjustment at this
                            // point, so seekTo is an absolute media time.
                            var seekTo = ViewModel.StartTime + position;

                            if (_mediaPlayer.TrySeekTo((int)seekTo.TotalMilliseconds, this))
                            {
                                ViewModel.OnSeekCompleted(seekTo);
                            }
                        })
                        .DisposeWith(disposable);

                    // Player Events

                    Observable.Interval(TimeSpan.FromMilliseconds(PositionDelay))
                        .Where(e => ViewModel.Source is VideoSource && _mediaPlayer.TryIsPlaying(this))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(e => ViewModel.OnPositionUpdate(
                            TimeSpan.FromMilliseconds(_mediaPlayer.CurrentPosition) - ViewModel.StartTime)
                        )
                        .DisposeWith(disposable);


                    // Turns the player's Cue event into a stream of its argument's P1 value. The
                    // Data tag and Time of that value tell cues apart below.
                    var cueEvent = Observable
                        .FromEvent<EventHandler<CueEventArgs>, CueEventArgs>(
                            handler => new EventHandler<CueEventArgs>((s, e) => { handler(e); }),
                            handler => _mediaPlayer.Cue += handler,
                            handler => _mediaPlayer.Cue -= handler)
                        .Select(q => q.P1);

                    var completedEvent = Observable
                        .FromEvent<EventHandler<CompletionEventArgs>, CompletionEventArgs>(
                            handler => new EventHandler<CompletionEventArgs>((s, e) => { handler(e); }),
                            handler => _mediaPlayer.Completion += handler,
                            handler => _mediaPlayer.Completion -= handler);

                    // Only cues tagged "CueTimes" (those SetCueTimes registers) are forwarded,
                    // with the time read as milliseconds.
                    cueEvent.Where(q => q.Data.Equals((Java.Lang.Object)"CueTimes"))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(q => { ViewModel.OnCueEvent(TimeSpan.FromMilliseconds(q.Time)); })
                        .DisposeWith(disposable);

                    // A natural completion (true) and the "EndTime" cue (false) both end the
                    // segment. With Repeat on, both seek back to StartTime, but only completion
                    // calls TryStart again; with Repeat off, the player pauses and the state
                    // becomes Completed, which the play/pause handler later rewinds from.
                    Observable
                        .Merge(
                            completedEvent.Select(q => true),
                            cueEvent.Where(q => q.Data.Equals((Java.Lang.Object)"EndTime")).Select(q => false))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(ranToCompletion =>
                        {
                            if (ViewModel.Repeat)
                            {
                                _mediaPlayer.TrySeekTo((int)ViewModel.StartTime.TotalMilliseconds, this);

                                if (ranToCompletion)
                                    _mediaPlayer.TryStart(this);
                            }
                            else
                            {
                                _mediaPlayer.TryPause(this);

                                ViewModel.PlaybackState = PlaybackState.Completed;
                            }
                        })
                        .DisposeWith(disposable);

                    // Player Errors

                    Observable.FromEvent<EventHandler<ErrorEventArgs>, ErrorEventArgs>(
                            handler => new EventHandler<ErrorEventArgs>(( s, e) => { handler(e); }),
                            handler => _mediaPlayer.Error += handler,
                            handler => _mediaPlayer.Error -= handler)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(e => ViewModel.SourceState = SourceState.Error)
                        .DisposeWith(disposable);

                    // Interactions

                    new GestureRecognizer(this, disposable).Events
                        .Where(q => ViewModel.AllowGestures)
                        .Select(gesture => ViewModel.OnGesture(gesture))
                        .Concat()
                        .Subscribe()
                        .DisposeWith(disposable);
                }).DisposeWith(disposable);

                // When the surface goes away, the player is stopped, reset and detached from it.
                // SetCachedPosition runs before ResetPlayerUI. _source is left as it is, so the
                // next load resets again.
                _playerSurface.SurfaceDestroyed.Subscribe(surface =>
                {
                    _mediaPlayer.TryStop(this);
                    _mediaPlayer.Reset();

                    _mediaPlayer.SetSurface(null);

                    ViewModel.SetCachedPosition();
                    ViewModel.ResetPlayerUI();
                }).DisposeWith(disposable);
            });
        }

        /// <summary>
        /// Loads whatever ViewModel.Source currently holds. A null source is ignored. A source
        /// other than ImageSource or VideoSource throws NotSupportedException before _source is
        /// updated.
        /// </summary>
        private void LoadSource(CompositeDisposable disposable)
        {
            if (ViewModel.Source == null)
                return;

            if (_source != null)
            {
                // The argument tells ResetPlayerState whether the incoming source is an image.
                // Clearing the drawable and resetting the player removes the previous media
                // whatever its type.
                ViewModel.ResetPlayerState(ViewModel.Source is ImageSource);

                _imageView.SetImageDrawable(null);
                _mediaPlayer.Reset();
            }

            switch (ViewModel.Source)
            {
                case ImageSource image:
                    LoadImageSource(image);

                    break;
                case VideoSource video:
                    LoadVideoSource(video, disposable);

                    break;
                default:
                    throw new NotSupportedException();
            }

            // This is also set when video loading hit an IOException, because LoadVideoSource
            // returns normally in that case.
            _source = ViewModel.Source;
        }

        /// <summary>
        /// Glide loads the image asynchronously. The first callback handles failure and sets Error;
        /// the second takes the duration from the source itself, since no media player timing
        /// exists for images, and starts "playing" when AutoPlay is set.
        /// </summary>
        private void LoadImageSource(ImageSource source)
        {
            Glide.With(this)
                .Load(source.Path)
                .AddListener(new RequestListenerCallback(
                    ex => { ViewModel.SourceState = SourceState.Error; },
                    obj =>
                    {
                        ViewModel.Duration = source.Duration;
                        ViewModel.SourceState = SourceState.Loaded;

                        if (ViewModel.AutoPlay)
                            ViewModel.PlaybackState = PlaybackState.Playing;
                    }))
                .Into(_imageView);
        }

        /// <summary>
        /// The data source is set first, then the one-shot Prepared subscription, and only then
        /// TryPrepareAsync, so the Prepared event cannot fire before a handler exists. CheckIndexes
        /// is passed as a callback to SetDataSourceCompat rather than run here.
        /// </summary>
        private void LoadVideoSource(VideoSource source, CompositeDisposable disposable)
        {
            try
            {
                _mediaPlayer.SetDataSourceCompat(
                    source.CreateUriSource(Context, GlobalConfiguration.UserAgent),
                    source.IsRemote,
                    () => CheckIndexes(source));
            }
            catch (Java.IO.IOException)
            {
                // An IOException while setting the data source ends the load with an Error state
                // and no Prepared subscription.
                ViewModel.SourceState = SourceState.Error;

                return;
            }

            _preparedListener?.Dispose();

            _preparedListener = Observable
                .FromEvent<EventHandler<PreparedEventArgs>, PreparedEventArgs>(
                    handler => (s, e) => { handler(e); },
                    handler => _mediaPlayer.Prepared += handler,
                    handler => _mediaPlayer.Prepared -= handler)
                .Take(1)
                .Subscribe(e =>
                {
                    // The texture view is resized to the video's own width and height once these
                    // are known after prepare.
                    _playerSurface.FitToAspectRatio(_mediaPlayer.VideoWidth, _mediaPlayer.VideoHeight);

                    var duration = TimeSpan.FromMilliseconds(_mediaPlayer.Duration);

                    var startTime = ViewModel.StartTime;
                    var endTime = ViewModel.EndTime;

                    // The reported duration covers only the segment. For media of 120 s with
                    // StartTime 10 s, an EndTime of zero gives 110 s and an EndTime of 60 s gives
                    // 50 s.
                    ViewModel.Duration = endTime != TimeSpan.Zero ? endTime - startTime : duration - startTime;

                    // A cached position or StartOffset takes priority. Only when neither results
                    // in a seek does a non-zero StartTime get its own seek, which overrides the
                    // zero-position seek TrySeekToCachedPosition makes when it fails.
                    if (!TrySeekToCachedPosition() && startTime != TimeSpan.Zero)
                    {
                        _mediaPlayer.TrySeekTo((int)startTime.TotalMilliseconds, this);
                    }

                    // The EndTime cue is added only when the end lies inside the media; otherwise
                    // the Completion event ends playback.
                    if (endTime != TimeSpan.Zero && endTime < duration)
                    {
                        _mediaPlayer.AddCue((int)endTime.TotalMilliseconds, "EndTime");
                    }

                    SetCueTimes();

                    // Loaded is set only after seeking and cue registration, so the play/pause and
                    // seek handlers, which require Loaded, act on a positioned player.
                    ViewModel.SourceState = SourceState.Loaded;

                    // CachedPlaybackState may call TryStart itself, so this only mirrors a start
                    // that has already happened.
                    if (CachedPlaybackState())
                    {
                        ViewModel.PlaybackState = PlaybackState.Playing;
                    }
                })
                .DisposeWith(disposable);

            _mediaPlayer.TryPrepareAsync(this);
        }

        /// <summary>
        /// With ControlsOffset zero, the layout heights are left as they are. Otherwise height and
        /// offset are summed before conversion; ControlsHeight 48 and ControlsOffset 16 pass 64 to
        /// ToDpPixels, and both control views get the same pixel height.
        /// </summary>
        private void SetControlsHeight()
        {
            if (Configuration.ControlsOffset == 0)
                return;

            var height = (int)Context.ToDpPixels(Configuration.ControlsHeight + Configuration.ControlsOffset);

            _imageControls.LayoutParameters.Height = _videoControls.LayoutParameters.Height = height;

            _imageControls.UpdateBackground();
            _videoControls.UpdateBackground();
        }

        /// <summary>
        /// Priority is the cached position, then StartOffset, both relative to StartTime; with
        /// StartTime 10 s, no cache and StartOffset 5 s, it seeks to 15000 ms and reports a
        /// position of 5 s. A zero total or a failed seek falls back to SeekToZeroPositionCompat
        /// and returns false.
        /// </summary>
        private bool TrySeekToCachedPosition()
        {
            var seekAmount = TimeSpan.Zero;

            if (ViewModel.TryGetCachedPosition(out var position))
            {
                seekAmount = ViewModel.StartTime + position;
            }
            else if (ViewModel.StartOffset != TimeSpan.Zero)
            {
                seekAmount = ViewModel.StartTime + ViewModel.StartOffset;
            }

            // A zero total, such as StartTime 0 with no cache and no offset, is treated as "no
            // seek" rather than as a seek to zero.
            if (seekAmount != TimeSpan.Zero && _mediaPlayer.TrySeekTo((int)seekAmount.TotalMilliseconds, this))
            {
                ViewModel.OnPositionUpdate(seekAmount - StartTime);

                return true;
            }

            _mediaPlayer.SeekToZeroPositionCompat();

            return false;
        }

        private void SetCueTimes()
        {
            // Materialized once so the sequence is not enumerated twice; a null or empty list adds
            // no cues.
            var cueTimes = ViewModel.CueTimes?.ToList();

            if (cueTimes == null || cueTimes.Count == 0)
                return;

            foreach (var time in cueTimes)
            {
                // Cue times are absolute media times and are not offset by StartTime, unlike seek
                // requests. The int cast drops fractional milliseconds.
                _mediaPlayer.AddCue((int)time.TotalMilliseconds, "CueTimes");
            }
        }

        /// <summary>
        /// A cached state other than Playing keeps the player stopped. Otherwise (no cached state,
        /// or cached Playing) playback starts only when AutoPlay is set and TryStart succeeds, so a
        /// cached Playing with AutoPlay off also returns false.
        /// </summary>
        private bool CachedPlaybackState()
        {
            return ViewModel.TryGetCachedPlaybackState(out var playbackState) && playbackState != PlaybackState.Playing
                ? false
                : ViewModel.AutoPlay && _mediaPlayer.TryStart(this);
        }

        /// <summary>
        /// Reads the remote file's track list over HTTP and returns the position of the first video
        /// and the first audio track, -1 when a type is missing. For tracks [Audio, Video], the
        /// result is (1, 0).
        /// </summary>
        private (int, int) CheckIndexes(VideoSource source)
        {
            var videoIndex = -1;
            var audioIndex = -1;

            try
            {
                using var stream = new SeekableHttpStream(source.RemoteUri.AbsoluteUri);

                var trackTypes = new AtomReader(stream).GetTrackTypes();

                if (trackTypes.Any(type => type == TrackType.Video))
                {
                    videoIndex = trackTypes.IndexOf(trackTypes.First(type => type == TrackType.Video));
                }

                if (trackTypes.Any(type => type == TrackType.Audio))
                {
                    audioIndex = trackTypes.IndexOf(trackTypes.First(type => type == TrackType.Audio));
                }
            }
            catch
            {
                // Fall back to the default track ordering.
            }

            // Any exception while reading leaves both indexes at -1, the same result as a file
            // with neither track type.
            return (videoIndex, audioIndex);
        }


    }
}
