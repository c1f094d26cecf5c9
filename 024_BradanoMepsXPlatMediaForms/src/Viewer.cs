using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;
using ImageSource = Bradano.Meps.XPlat.Media.Models.ImageSource;

namespace Bradano.Meps.XPlat.Media.Forms
{
	/// <summary>
	/// The image viewer element. Its settings are bindable and copied to the native viewer by the
	/// renderer; the observables are the native viewer's, once the renderer has connected it.
	/// </summary>
	public class Viewer : View, IViewer
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Viewer));
		public static readonly BindableProperty MinimumZoomProperty = BindableProperty.Create(nameof(MinimumZoom), typeof(double), typeof(Viewer), ViewerDefaults.MinimumZoom);
		public static readonly BindableProperty MaximumZoomProperty = BindableProperty.Create(nameof(MaximumZoom), typeof(double), typeof(Viewer), ViewerDefaults.MaximumZoom);
		public static readonly BindableProperty ZoomProperty = BindableProperty.Create(nameof(Zoom), typeof(double), typeof(Viewer), ViewerDefaults.Zoom);

		private readonly BehaviorSubject<IViewer> _native = new BehaviorSubject<IViewer>(null);

		public Viewer()
		{
			SourceChanged = Connected(q => q.SourceChanged);
			SourceStateChanged = Connected(q => q.SourceStateChanged);
			ViewerEvents = Connected(q => q.ViewerEvents);
		}

		public ImageSource Source
		{
			get => (ImageSource)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
		}

		public double MinimumZoom
		{
			get => (double)GetValue(MinimumZoomProperty);
			set => SetValue(MinimumZoomProperty, value);
		}

		public double MaximumZoom
		{
			get => (double)GetValue(MaximumZoomProperty);
			set => SetValue(MaximumZoomProperty, value);
		}

		public double Zoom
		{
			get => (double)GetValue(ZoomProperty);
			set => SetValue(ZoomProperty, value);
		}

		public IObservable<ImageSource> SourceChanged { get; }

		public IObservable<SourceState> SourceStateChanged { get; }

		public IObservable<ViewerEvent> ViewerEvents { get; }

		/// <summary>
		/// Called by the renderer: the observables follow this native viewer from now on.
		/// </summary>
		public void ConnectObservables(IViewer viewer) => _native.OnNext(viewer);

		private IObservable<T> Connected<T>(Func<IViewer, IObservable<T>> observable) =>
			_native.Where(viewer => viewer != null).Select(observable).Switch();
	}
}
