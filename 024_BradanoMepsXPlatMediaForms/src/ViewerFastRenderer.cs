/*
 * Lets a native viewer control act as its own Xamarin.Forms renderer on Android. After SetElement
 * attaches a Forms Viewer element, each change to its properties is copied onto the inherited
 * control through UpdateProperty. Only the PropertyChanged handler is subscribed, and
 * TearDownOldElement removes it when the element is replaced or the renderer is disposed.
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
	public class ViewerFastRenderer : Bradano.Meps.XPlat.Media.Controls.Viewer, IVisualElementRenderer, IRegisterable 
	{
		private bool _disposed;
		/// <summary>
		/// Holds the view's own LabelFor value, captured on the first SetLabelFor call, so that a
		/// later null id can restore it.
		/// </summary>
		private int? _defaultLabelFor;
		private Viewer? _viewer;

		#region Initialization and Disposal
		public ViewerFastRenderer(Context context) : base(context)
		{
		}

		/// <summary>
		/// Load implementation for Xamarin.Forms custom renderer.
		/// </summary>
		public static new void Init() { Registrations.Register(Splat.Locator.CurrentMutable); }
		public event EventHandler<VisualElementChangedEventArgs>? ElementChanged;
		public event EventHandler<PropertyChangedEventArgs>? ElementPropertyChanged;
		public VisualElement? Element => _viewer;
		public VisualElementTracker? Tracker { get; private set; }
		public Android.Views.ViewGroup? ViewGroup => null;
		public Android.Views.View View => this;
		SizeRequest IVisualElementRenderer.GetDesiredSize(int widthConstraint, int heightConstraint)
		{
			Measure(widthConstraint, heightConstraint);
			return new SizeRequest(new Size(MeasuredWidth, MeasuredHeight), Size.Zero);
		}

		/// <summary>
		/// Rejects null and non-Viewer elements before any state changes.
		/// </summary>
		void IVisualElementRenderer.SetElement(VisualElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			if (!(element is Viewer))
				throw new ArgumentException($"{nameof(element)} must be of type Viewer");

			Performance.Start(out string reference);

			var oldElement = _viewer;
			_viewer = (Viewer)element;

			OnElementChanged(oldElement, _viewer);

			Performance.Stop(reference);
		}
		/// <summary>
		/// A non-null id replaces LabelFor; a null id restores the value saved on the first call.
		/// </summary>
		void IVisualElementRenderer.SetLabelFor(int? id)
		{
			_defaultLabelFor ??= LabelFor;
			LabelFor = (id ?? _defaultLabelFor).Value;
		}
		void IVisualElementRenderer.UpdateLayout() => Tracker?.UpdateLayout();
		#endregion

		#region Events
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			base.OnLayout(changed, l, t, r, b);
			ViewCompat.SetClipBounds(this, new Android.Graphics.Rect(0, 0, Width, Height));
		}

		/// <summary>
		/// The _disposed flag makes repeated calls do nothing.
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
					TearDownOldElement(Element as Viewer);
					// Clears the renderer only while the platform still maps the element to this
					// instance.
					if (Platform.GetRenderer(Element) == this)
						Element.ClearRenderer();
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Teardown runs before setup, so setting the same element again leaves exactly one
		/// PropertyChanged subscription.
		/// </summary>
		protected virtual void OnElementChanged(Viewer? oldElement, Viewer? newElement)
		{
			TearDownOldElement(oldElement);
			SetUpNewElement(newElement);
			ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(oldElement, newElement));
		}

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
		void SetUpNewElement(Viewer? newElement)
		{
			if (newElement == null)
				return;

			newElement.PropertyChanged += OnElementPropertyChanged;
			newElement.ConnectObservables(this);

			// The tracker is created once and then reused when the element is swapped.
			if (Tracker == null)
			{
				Tracker = new VisualElementTracker(this);
			}

			this.EnsureId();

			//fire current updates that might have been missed prior to setup.
			UpdateProperty(nameof(MinimumZoom));
			UpdateProperty(nameof(MaximumZoom));
			UpdateProperty(nameof(Zoom));
			UpdateProperty(nameof(Source));
		}


		void TearDownOldElement(Viewer? oldElement)
		{
			if(oldElement == null)
				return;

			oldElement.PropertyChanged -= OnElementPropertyChanged;
		}


		/// <summary>
		/// Assumes an element is attached. Zoom values are copied without any range check, while a
		/// null Source leaves the control's current source unchanged.
		/// </summary>
		void UpdateProperty(string propertyName)
		{
			var viewer = Element as Viewer;
			switch (propertyName)
			{
				case nameof(Source): if(viewer!.Source != null) Source = viewer.Source; break;
				case nameof(MinimumZoom): MinimumZoom = viewer!.MinimumZoom; break;
				case nameof(MaximumZoom): MaximumZoom = viewer!.MaximumZoom; break;
				case nameof(Zoom): Zoom = viewer!.Zoom; break;
			}
		}
		#endregion
	}
} 
