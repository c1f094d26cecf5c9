/*
 * Lets a native player control act as its own Xamarin.Forms renderer on Android. A Forms Player
 * element is attached through SetElement, and OnElementChanged then unhooks the previous element
 * and hooks the new one. From that point, each change to an element property is copied onto the
 * inherited control property of the same name through UpdateProperty. Play, pause, seek, reload
 * and reset-controls requests raised by the element are passed on to the matching base-control
 * methods. Dispose unhooks the current element and detaches this renderer from it.
 */
using System;
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Android.Content;
using AndroidX.Core.View;
using Bradano.Meps.XPlat.Media.Controls;
using Bradano.Meps.XPlat.Media.Forms.Extensions;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Bradano.Meps.XPlat.Media.Forms
{
	/// <summary>
	/// The renderer and the native view are one object, so ViewGroup returns null and View returns
	/// this.
	/// </summary>
	[Preserve(AllMembers = true)]
	public class PlayerFastRenderer : Bradano.Meps.XPlat.Media.Controls.Player, IVisualElementRenderer, IRegisterable 
	{
		private bool _disposed;
		/// <summary>
		/// Holds the view's own LabelFor value, captured on the first SetLabelFor call, so that a
		/// later null id can restore it.
		/// </summary>
		private int? _defaultLabelFor;
		/// <summary>
		/// The attached Forms element, which is separate from the base control this class inherits
		/// from; it stays null until SetElement runs.
		/// </summary>
		private Player? _player;

		#region Initialization and Disposal
		public PlayerFastRenderer(Context context) : base(context)
		{
		}

		/// <summary>
		/// Load implementation for Xamarin.Forms custom renderer.
		/// </summary>
		public static new void Init() { Registrations.Register(Splat.Locator.CurrentMutable); }
		public event EventHandler<VisualElementChangedEventArgs>? ElementChanged;
		public event EventHandler<PropertyChangedEventArgs>? ElementPropertyChanged;
		public VisualElement? Element => _player;
		public VisualElementTracker? Tracker { get; private set; }
		public Android.Views.ViewGroup? ViewGroup => null;
		public Android.Views.View View => this;
		/// <summary>
		/// Measures the view with the given constraints and reports the measured size as the
		/// request, with a zero minimum size.
		/// </summary>
		SizeRequest IVisualElementRenderer.GetDesiredSize(int widthConstraint, int heightConstraint)
		{
			Measure(widthConstraint, heightConstraint);
			return new SizeRequest(new Size(MeasuredWidth, MeasuredHeight), Size.Zero);
		}

		/// <summary>
		/// Rejects null and non-Player elements before any state changes, so _player is only ever
		/// replaced by a valid Player.
		/// </summary>
		void IVisualElementRenderer.SetElement(VisualElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			if (!(element is Player))
				throw new ArgumentException($"{nameof(element)} must be of type Player");

			Performance.Start(out string reference);

			var oldElement = _player;
			_player = (Player)element;

			OnElementChanged(oldElement, _player);

			Performance.Stop(reference);
		}
		/// <summary>
		/// For example, a first call with id 5 saves the original LabelFor and sets it to 5; a
		/// later call with null puts the saved original back.
		/// </summary>
		void IVisualElementRenderer.SetLabelFor(int? id)
		{
			_defaultLabelFor ??= LabelFor;
			LabelFor = (id ?? _defaultLabelFor).Value;
		}
		void IVisualElementRenderer.UpdateLayout() => Tracker?.UpdateLayout();
		#endregion

		#region Events
		/// <summary>
		/// Clips drawing to the view's own 0,0 to Width,Height rectangle after each layout pass.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			base.OnLayout(changed, l, t, r, b);
			ViewCompat.SetClipBounds(this, new Android.Graphics.Rect(0, 0, Width, Height));
		}

		/// <summary>
		/// The _disposed flag makes repeated calls do nothing, so handlers are removed and the
		/// tracker is disposed at most once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			if (disposing)
			{
				Tracker?.Dispose();
				if (Element != null)
				{
					TearDownOldElement(Element as Player);
					// Clears the element's renderer only while the platform still maps it to this
					// instance, so a newer renderer attached to the same element is left in place.
					if (Platform.GetRenderer(Element) == this)
						Element.ClearRenderer();
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Teardown runs before setup, so passing in the same element again removes its handlers
		/// and then adds them back, leaving each one subscribed once.
		/// </summary>
		protected virtual void OnElementChanged(Player? oldElement, Player? newElement)
		{
			TearDownOldElement(oldElement);
			SetUpNewElement(newElement);
			ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(oldElement, newElement));
		}

		/// <summary>
		/// Listeners receive the event first, and only then is the value copied onto the control;
		/// after disposal, neither step happens.
		/// </summary>
		protected virtual void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (this.IsDisposed())
			{
				return;
			}

			ElementPropertyChanged?.Invoke(this, e);

			UpdateProperty(e.PropertyName);
		}
		#endregion

		#region Privates
		void SetUpNewElement(Player? newElement)
		{
			if (newElement == null)
				return;

			newElement.PropertyChanged += OnElementPropertyChanged;
			newElement.PlayRequested += OnPlayRequested;
			newElement.PauseRequested += OnPauseRequested;
			newElement.SeekRequested += OnSeekRequested;
			newElement.ReloadRequested += OnReloadRequested;
			newElement.ResetControlsRequested += OnResetControlsRequested;
			newElement.ConnectObservables(this);

			// The tracker is created once and then reused when the element is swapped.
			if (Tracker == null)
			{
				Tracker = new VisualElementTracker(this);
			}

			this.EnsureId();

			//fire current updates that might have been missed prior to setup.
			UpdateProperty(nameof(StartTime));
			UpdateProperty(nameof(EndTime));
			UpdateProperty(nameof(StartOffset));
			UpdateProperty(nameof(CueTimes));
			UpdateProperty(nameof(CueAction));
			UpdateProperty(nameof(AutoPlay));
			UpdateProperty(nameof(AllowAutoHide));
			UpdateProperty(nameof(AllowControls));
			UpdateProperty(nameof(AllowGestures));
			UpdateProperty(nameof(AllowKeyboard));
			UpdateProperty(nameof(AllowScreenLock));
			UpdateProperty(nameof(Repeat));
			UpdateProperty(nameof(PlaybackRate));
			UpdateProperty(nameof(PlaybackRates));
			UpdateProperty(nameof(SkipBackDuration));
			UpdateProperty(nameof(SkipForwardDuration));
			UpdateProperty(nameof(Configuration));
			// Source and SourceResolutions come last in this sequence, so the timing, rate and
			// configuration values are already on the control by the time the source is assigned.
			UpdateProperty(nameof(Source));
			UpdateProperty(nameof(SourceResolutions));
		}


		void TearDownOldElement(Player? oldElement)
		{
			if(oldElement == null)
				return;

			oldElement.PropertyChanged -= OnElementPropertyChanged;
			oldElement.PlayRequested -= OnPlayRequested;
			oldElement.PauseRequested -= OnPauseRequested;
			oldElement.SeekRequested -= OnSeekRequested;
			oldElement.ReloadRequested -= OnReloadRequested;
			oldElement.ResetControlsRequested -= OnResetControlsRequested;
		}


		/// <summary>
		/// Assumes an element is attached. Names that have no case here are ignored, so a new
		/// element property only reaches the control once a case for it is added.
		/// </summary>
		void UpdateProperty(string propertyName)
		{
			var player = Element as Player;
			switch (propertyName)
			{
				// A null Source on the element leaves the control's current source unchanged.
				case nameof(Source): if(player!.Source != null) Source = player.Source; break;
				case nameof(SourceResolutions): SourceResolutions = player!.SourceResolutions; break;
				// Negative times are skipped: a StartTime of -1 s keeps the control's previous
				// value, while 0 s and anything above it are copied.
				case nameof(StartTime): if(player!.StartTime >= TimeSpan.Zero) StartTime = player.StartTime; break;
				case nameof(EndTime): if (player!.EndTime >= TimeSpan.Zero) EndTime = player.EndTime; break;
				case nameof(StartOffset): if (player!.StartOffset >= TimeSpan.Zero) StartOffset = player.StartOffset; break;
				case nameof(CueTimes): CueTimes = player!.CueTimes; break;
				case nameof(CueAction): CueAction = player!.CueAction; break;
				case nameof(AutoPlay): AutoPlay = player!.AutoPlay; break;
				case nameof(AllowAutoHide): AllowAutoHide = player!.AllowAutoHide; break;
				case nameof(AllowControls): AllowControls = player!.AllowControls; break;
				case nameof(AllowGestures): AllowGestures = player!.AllowGestures; break;
				case nameof(AllowKeyboard): AllowKeyboard = player!.AllowKeyboard; break;
				case nameof(AllowScreenLock): AllowScreenLock = player!.AllowScreenLock; break;
				case nameof(Repeat): Repeat = player!.Repeat; break;
				case nameof(PlaybackRate): PlaybackRate = player!.PlaybackRate; break;
				case nameof(PlaybackRates): PlaybackRates = player!.PlaybackRates; break;
				case nameof(SkipBackDuration): SkipBackDuration = player!.SkipBackDuration; break;
				case nameof(SkipForwardDuration): SkipForwardDuration = player!.SkipForwardDuration; break;
				case nameof(Configuration): Configuration = player!.Configuration; break;
			}
		}
		#endregion

		#region From Player To PlayerRenderer
		/// <summary>
		/// Each request from the element calls the matching base-control method directly, with no
		/// arguments beyond the seek position.
		/// </summary>
		void OnPlayRequested(object sender, EventArgs e) => Play();
		void OnPauseRequested(object sender, EventArgs e) => Pause();
		void OnSeekRequested(object sender, TypedValueEventArgs<TimeSpan> e) => Seek(e.Value);
		void OnReloadRequested(object sender, EventArgs e) => Reload();
		void OnResetControlsRequested(object sender, EventArgs e) => ResetControls();
		#endregion
	}
} 
