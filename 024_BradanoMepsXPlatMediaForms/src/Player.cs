/*
 * Wraps a native player behind a Forms view: bindable properties hold the settings, the command
 * methods only raise events, and every observable is built from one subject holding the native
 * player. Until the renderer passes a player to ConnectObservables, the observables emit nothing
 * and Position stays 0. After that, each one follows the latest connected player, and a later call
 * moves all of them to the new one. The constructor subscribes to PositionChanged itself, so
 * Position is kept as a bindable millisecond value for the element's whole life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;

namespace Bradano.Meps.XPlat.Media.Forms
{
	/// <summary>
	/// The media player element. Its settings are bindable and copied to the native player by the
	/// renderer; Play, Pause, Seek, Reload and ResetControls are passed on as requests; the
	/// observables are the native player's, once the renderer has connected it.
	/// </summary>
	public class Player : View, IPlayer
	{
		/// <summary>
		/// Source has no default, so it starts null. Every other property below has a default, and
		/// the two sequence properties start as empty sequences rather than null.
		/// </summary>
		public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(IMediaSource), typeof(Player));
		public static readonly BindableProperty SourceResolutionsProperty = BindableProperty.Create(nameof(SourceResolutions), typeof(IEnumerable<IMediaSource>), typeof(Player), Enumerable.Empty<IMediaSource>());
		/// <summary>
		/// StartTime, EndTime and StartOffset all default to zero. Nothing here checks their order
		/// or range, so any such limits lie with whoever reads them.
		/// </summary>
		public static readonly BindableProperty StartTimeProperty = BindableProperty.Create(nameof(StartTime), typeof(TimeSpan), typeof(Player), TimeSpan.Zero);
		public static readonly BindableProperty EndTimeProperty = BindableProperty.Create(nameof(EndTime), typeof(TimeSpan), typeof(Player), TimeSpan.Zero);
		public static readonly BindableProperty StartOffsetProperty = BindableProperty.Create(nameof(StartOffset), typeof(TimeSpan), typeof(Player), TimeSpan.Zero);
		public static readonly BindableProperty CueTimesProperty = BindableProperty.Create(nameof(CueTimes), typeof(IEnumerable<TimeSpan>), typeof(Player), Enumerable.Empty<TimeSpan>());
		public static readonly BindableProperty CueActionProperty = BindableProperty.Create(nameof(CueAction), typeof(PlayerCueAction), typeof(Player), PlayerCueAction.None);
		/// <summary>
		/// The defaults from AutoPlay through SkipForwardDuration come from PlayerDefaults and are
		/// shared by every Player that leaves the property unset.
		/// </summary>
		public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(Player), PlayerDefaults.AutoPlay);
		public static readonly BindableProperty AllowAutoHideProperty = BindableProperty.Create(nameof(AllowAutoHide), typeof(bool), typeof(Player), PlayerDefaults.AllowAutoHide);
		public static readonly BindableProperty AllowControlsProperty = BindableProperty.Create(nameof(AllowControls), typeof(bool), typeof(Player), PlayerDefaults.AllowControls);
		public static readonly BindableProperty AllowGesturesProperty = BindableProperty.Create(nameof(AllowGestures), typeof(bool), typeof(Player), PlayerDefaults.AllowGestures);
		public static readonly BindableProperty AllowKeyboardProperty = BindableProperty.Create(nameof(AllowKeyboard), typeof(bool), typeof(Player), PlayerDefaults.AllowKeyboard);
		public static readonly BindableProperty AllowScreenLockProperty = BindableProperty.Create(nameof(AllowScreenLock), typeof(bool), typeof(Player), PlayerDefaults.AllowScreenLock);
		public static readonly BindableProperty RepeatProperty = BindableProperty.Create(nameof(Repeat), typeof(bool), typeof(Player), PlayerDefaults.Repeat);
		public static readonly BindableProperty PlaybackRateProperty = BindableProperty.Create(nameof(PlaybackRate), typeof(double), typeof(Player), PlayerDefaults.PlaybackRate);
		public static readonly BindableProperty PlaybackRatesProperty = BindableProperty.Create(nameof(PlaybackRates), typeof(double[]), typeof(Player), PlayerDefaults.PlaybackRates);
		public static readonly BindableProperty SkipBackDurationProperty = BindableProperty.Create(nameof(SkipBackDuration), typeof(int), typeof(Player), PlayerDefaults.SkipBackDuration);
		public static readonly BindableProperty SkipForwardDurationProperty = BindableProperty.Create(nameof(SkipForwardDuration), typeof(int), typeof(Player), PlayerDefaults.SkipForwardDuration);
		/// <summary>
		/// defaultValueCreator runs once per Player, so each element gets its own
		/// PlayerConfiguration from Create() rather than one instance shared by all.
		/// </summary>
		public static readonly BindableProperty ConfigurationProperty = BindableProperty.Create(nameof(Configuration), typeof(PlayerConfiguration), typeof(Player), defaultValueCreator: _ => PlayerConfiguration.Create());
		/// <summary>
		/// Defaults to false rather than to a PlayerDefaults value; the element itself only stores
		/// it.
		/// </summary>
		public static readonly BindableProperty IsFullscreenProperty = BindableProperty.Create(nameof(IsFullscreen), typeof(bool), typeof(Player), false);

		/// <summary>
		/// Holds the connected native player. It starts as null, which Connected filters out, and
		/// as a BehaviorSubject it hands the latest player to any subscriber that arrives later.
		/// </summary>
		private readonly BehaviorSubject<IPlayer> _native = new BehaviorSubject<IPlayer>(null);
		/// <summary>
		/// Backing field of Position, in milliseconds; written only from the PositionChanged
		/// subscription.
		/// </summary>
		private double _position;

		public Player()
		{
			// Each observable is assembled here, before any native player exists. Subscribing to
			// one early is fine; it simply stays silent until ConnectObservables.
			SourceChanged = Connected(q => q.SourceChanged);
			SourceResolutionChanged = Connected(q => q.SourceResolutionChanged);
			SourceStateChanged = Connected(q => q.SourceStateChanged);
			PlaybackStateChanged = Connected(q => q.PlaybackStateChanged);
			PlaybackRateChanged = Connected(q => q.PlaybackRateChanged);
			PositionChanged = Connected(q => q.PositionChanged);
			CueEvents = Connected(q => q.CueEvents);
			PlayerEvents = Connected(q => q.PlayerEvents);
			ControlsVisibleChanged = Connected(q => q.ControlsVisibleChanged);

			// Converts each reported TimeSpan to milliseconds, so 1 min 2.5 s becomes 62500.
			PositionChanged.Subscribe(position => Position = position.TotalMilliseconds);
		}

		/// <summary>
		/// The five request events carry no result. With no handler attached, as before the
		/// renderer subscribes, a call to Play, Pause, Seek, Reload or ResetControls is dropped.
		/// </summary>
		public event EventHandler PlayRequested;

		public event EventHandler PauseRequested;

		public event EventHandler<TypedValueEventArgs<TimeSpan>> SeekRequested;

		public event EventHandler ReloadRequested;

		public event EventHandler ResetControlsRequested;

		public IMediaSource Source
		{
			get => (IMediaSource)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
		}

		public IEnumerable<IMediaSource> SourceResolutions
		{
			get => (IEnumerable<IMediaSource>)GetValue(SourceResolutionsProperty);
			set => SetValue(SourceResolutionsProperty, value);
		}

		public TimeSpan StartTime
		{
			get => (TimeSpan)GetValue(StartTimeProperty);
			set => SetValue(StartTimeProperty, value);
		}

		public TimeSpan EndTime
		{
			get => (TimeSpan)GetValue(EndTimeProperty);
			set => SetValue(EndTimeProperty, value);
		}

		public TimeSpan StartOffset
		{
			get => (TimeSpan)GetValue(StartOffsetProperty);
			set => SetValue(StartOffsetProperty, value);
		}

		public IEnumerable<TimeSpan> CueTimes
		{
			get => (IEnumerable<TimeSpan>)GetValue(CueTimesProperty);
			set => SetValue(CueTimesProperty, value);
		}

		public PlayerCueAction CueAction
		{
			get => (PlayerCueAction)GetValue(CueActionProperty);
			set => SetValue(CueActionProperty, value);
		}

		public bool AutoPlay
		{
			get => (bool)GetValue(AutoPlayProperty);
			set => SetValue(AutoPlayProperty, value);
		}

		public bool AllowAutoHide
		{
			get => (bool)GetValue(AllowAutoHideProperty);
			set => SetValue(AllowAutoHideProperty, value);
		}

		public bool AllowControls
		{
			get => (bool)GetValue(AllowControlsProperty);
			set => SetValue(AllowControlsProperty, value);
		}

		public bool AllowGestures
		{
			get => (bool)GetValue(AllowGesturesProperty);
			set => SetValue(AllowGesturesProperty, value);
		}

		public bool AllowKeyboard
		{
			get => (bool)GetValue(AllowKeyboardProperty);
			set => SetValue(AllowKeyboardProperty, value);
		}

		public bool AllowScreenLock
		{
			get => (bool)GetValue(AllowScreenLockProperty);
			set => SetValue(AllowScreenLockProperty, value);
		}

		public bool Repeat
		{
			get => (bool)GetValue(RepeatProperty);
			set => SetValue(RepeatProperty, value);
		}

		public double PlaybackRate
		{
			get => (double)GetValue(PlaybackRateProperty);
			set => SetValue(PlaybackRateProperty, value);
		}

		public double[] PlaybackRates
		{
			get => (double[])GetValue(PlaybackRatesProperty);
			set => SetValue(PlaybackRatesProperty, value);
		}

		public int SkipBackDuration
		{
			get => (int)GetValue(SkipBackDurationProperty);
			set => SetValue(SkipBackDurationProperty, value);
		}

		public int SkipForwardDuration
		{
			get => (int)GetValue(SkipForwardDurationProperty);
			set => SetValue(SkipForwardDurationProperty, value);
		}

		public PlayerConfiguration Configuration
		{
			get => (PlayerConfiguration)GetValue(ConfigurationProperty);
			set => SetValue(ConfigurationProperty, value);
		}

		public bool IsFullscreen
		{
			get => (bool)GetValue(IsFullscreenProperty);
			set => SetValue(IsFullscreenProperty, value);
		}

		/// <summary>
		/// The last playback position the native player reported, in milliseconds.
		/// </summary>
		public double Position
		{
			get => _position;
			// Raises PropertyChanged for Position on every report, even when the value repeats,
			// since no equality check is made.
			private set
			{
				_position = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Each observable property is a separate subscription chain: every subscriber subscribes
		/// to the subject and, through it, to the native player's stream of the same name.
		/// </summary>
		public IObservable<IMediaSource> SourceChanged { get; }

		public IObservable<IMediaSource> SourceResolutionChanged { get; }

		public IObservable<SourceState> SourceStateChanged { get; }

		public IObservable<PlaybackState> PlaybackStateChanged { get; }

		public IObservable<double> PlaybackRateChanged { get; }

		/// <summary>
		/// Also consumed by the constructor to keep Position current.
		/// </summary>
		public IObservable<TimeSpan> PositionChanged { get; }

		public IObservable<TimeSpan> CueEvents { get; }

		public IObservable<PlayerEvent> PlayerEvents { get; }

		public IObservable<bool> ControlsVisibleChanged { get; }

		public void Play() => PlayRequested?.Invoke(this, EventArgs.Empty);

		public void Pause() => PauseRequested?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// The target position travels as the Value of the event args; it is not checked against
		/// StartTime, EndTime or the duration here.
		/// </summary>
		public void Seek(TimeSpan position) => SeekRequested?.Invoke(this, new TypedValueEventArgs<TimeSpan>(position));

		public void Reload() => ReloadRequested?.Invoke(this, EventArgs.Empty);

		public void ResetControls() => ResetControlsRequested?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Stops the controls' one timer, the auto-hide: the controls stay as they are until shown
		/// or hidden by the user.
		/// </summary>
		public void StopAllTimers() => AllowAutoHide = false;

		/// <summary>
		/// Completes once the native player has its source ready.
		/// </summary>
		public Task WaitForReadyAsync() => SourceStateChanged.FirstAsync(state => state == SourceState.Ready).ToTask();

		/// <summary>
		/// Called by the renderer: the observables follow this native player from now on.
		/// </summary>
		public void ConnectObservables(IPlayer player) => _native.OnNext(player);

		/// <summary>
		/// Drops null, maps the player to the chosen stream, and Switch unsubscribes from the old
		/// player's stream when a new player is connected, so only the newest player's values pass.
		/// A null passed to ConnectObservables is filtered out, so the previous player stays
		/// followed. Because the subject is never completed here, the result never completes
		/// either.
		/// </summary>
		private IObservable<T> Connected<T>(Func<IPlayer, IObservable<T>> observable) =>
			_native.Where(player => player != null).Select(observable).Switch();
	}
}
