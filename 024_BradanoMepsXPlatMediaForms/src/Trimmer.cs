/*
 * Wraps a native video trimmer behind a Forms view: bindable properties carry the source, the time
 * window, the offsets and the position, Reload only raises an event, and the three observables
 * come from one subject holding the native trimmer. They stay silent until ConnectObservables is
 * given a trimmer and then follow the latest one.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;

namespace Bradano.Meps.XPlat.Media.Forms
{
	/// <summary>
	/// The video trimmer element. Its settings are bindable and copied to the native trimmer by the
	/// renderer, which writes the offsets the user drags back; the observables are the native
	/// trimmer's, once the renderer has connected it.
	/// </summary>
	public class Trimmer : View, ITrimmer
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(Trimmer));
		public static readonly BindableProperty StartTimeProperty = BindableProperty.Create(nameof(StartTime), typeof(TimeSpan), typeof(Trimmer), TimeSpan.Zero);
		public static readonly BindableProperty EndTimeProperty = BindableProperty.Create(nameof(EndTime), typeof(TimeSpan), typeof(Trimmer), TimeSpan.Zero);
		/// <summary>
		/// StartOffset and EndOffset bind two-way by default, so a binding set without a mode also
		/// writes the element's values back to the source.
		/// </summary>
		public static readonly BindableProperty StartOffsetProperty = BindableProperty.Create(nameof(StartOffset), typeof(TimeSpan), typeof(Trimmer), TimeSpan.Zero, BindingMode.TwoWay);
		public static readonly BindableProperty EndOffsetProperty = BindableProperty.Create(nameof(EndOffset), typeof(TimeSpan), typeof(Trimmer), TimeSpan.Zero, BindingMode.TwoWay);
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(Trimmer), TimeSpan.Zero);

		/// <summary>
		/// Starts null; Connected skips null, and the subject replays the latest trimmer to
		/// subscribers that arrive later.
		/// </summary>
		private readonly BehaviorSubject<ITrimmer> _native = new BehaviorSubject<ITrimmer>(null);

		public Trimmer()
		{
			SourceStateChanged = Connected(q => q.SourceStateChanged);
			StartOffsetChanged = Connected(q => q.StartOffsetChanged);
			EndOffsetChanged = Connected(q => q.EndOffsetChanged);
		}

		/// <summary>
		/// With no handler attached, Reload does nothing.
		/// </summary>
		public event EventHandler ReloadRequested;

		public VideoSource Source
		{
			get => (VideoSource)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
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

		public TimeSpan EndOffset
		{
			get => (TimeSpan)GetValue(EndOffsetProperty);
			set => SetValue(EndOffsetProperty, value);
		}

		/// <summary>
		/// Unlike Player.Position, this is a plain bindable property that the element never updates
		/// from the native side itself.
		/// </summary>
		public TimeSpan Position
		{
			get => (TimeSpan)GetValue(PositionProperty);
			set => SetValue(PositionProperty, value);
		}

		public IObservable<SourceState> SourceStateChanged { get; }

		public IObservable<TimeSpan> StartOffsetChanged { get; }

		public IObservable<TimeSpan> EndOffsetChanged { get; }

		public void Reload() => ReloadRequested?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Called by the renderer: the observables follow this native trimmer from now on.
		/// </summary>
		public void ConnectObservables(ITrimmer trimmer) => _native.OnNext(trimmer);

		/// <summary>
		/// Switch drops the old trimmer's stream when a new trimmer is connected; a null trimmer is
		/// filtered out and leaves the previous one followed.
		/// </summary>
		private IObservable<T> Connected<T>(Func<ITrimmer, IObservable<T>> observable) =>
			_native.Where(trimmer => trimmer != null).Select(observable).Switch();
	}
}
