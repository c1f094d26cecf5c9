/*
 * Lets a native trimmer control act as its own Xamarin.Forms renderer on Android, with data
 * flowing both ways. Changes to the Forms Trimmer element's properties are copied onto the
 * inherited control through UpdateProperty. Changes to StartOffset and EndOffset on the control's
 * ViewModel are written back to the element by OnViewModelPropertyChanged. Both subscriptions are
 * added in SetUpNewElement and removed in TearDownOldElement when the element is replaced or the
 * renderer is disposed.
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
	public class TrimmerFastRenderer : Bradano.Meps.XPlat.Media.Controls.Trimmer, IVisualElementRenderer, IRegisterable 
	{
		private bool _disposed;
		/// <summary>
		/// Holds the view's own LabelFor value, captured on the first SetLabelFor call, so that a
		/// later null id can restore it.
		/// </summary>
		private int? _defaultLabelFor;
		private Trimmer? _trimmer;

		#region Initialization and Disposal
		public TrimmerFastRenderer(Context context) : base(context)
		{
		}

		/// <summary>
		/// Load implementation for Xamarin.Forms custom renderer.
		/// </summary>
		public static new void Init() { Registrations.Register(Splat.Locator.CurrentMutable); }
		public event EventHandler<VisualElementChangedEventArgs>? ElementChanged;
		public event EventHandler<PropertyChangedEventArgs>? ElementPropertyChanged;
		public VisualElement? Element => _trimmer;
		public VisualElementTracker? Tracker { get; private set; }
		public Android.Views.ViewGroup? ViewGroup => null;
		public Android.Views.View View => this;
		SizeRequest IVisualElementRenderer.GetDesiredSize(int widthConstraint, int heightConstraint)
		{
			Measure(widthConstraint, heightConstraint);
			return new SizeRequest(new Size(MeasuredWidth, MeasuredHeight), Size.Zero);
		}

		/// <summary>
		/// Rejects null and non-Trimmer elements before any state changes.
		/// </summary>
		void IVisualElementRenderer.SetElement(VisualElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			if (!(element is Trimmer))
				throw new ArgumentException($"{nameof(element)} must be of type Trimmer");

			Performance.Start(out string reference);

			var oldElement = _trimmer;
			_trimmer = (Trimmer)element;

			OnElementChanged(oldElement, _trimmer);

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
					TearDownOldElement(Element as Trimmer);
					// Clears the renderer only while the platform still maps the element to this
					// instance.
					if (Platform.GetRenderer(Element) == this)
						Element.ClearRenderer();
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Teardown runs before setup, so swapping elements never leaves the old element or the
		/// ViewModel subscribed twice.
		/// </summary>
		protected virtual void OnElementChanged(Trimmer? oldElement, Trimmer? newElement)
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
		void SetUpNewElement(Trimmer? newElement)
		{
			if (newElement == null)
				return;

			newElement.PropertyChanged += OnElementPropertyChanged;
			newElement.ReloadRequested += OnReloadRequested;
			newElement.ConnectObservables(this);

			if (Tracker == null)
			{
				Tracker = new VisualElementTracker(this);
			}

			this.EnsureId();

			// Subscribes to the control's ViewModel so that offsets changed on the control flow
			// back to the element; TearDownOldElement removes this handler again.
			ViewModel.PropertyChanged += OnViewModelPropertyChanged;

			//fire current updates that might have been missed prior to setup.
			UpdateProperty(nameof(StartTime));
			UpdateProperty(nameof(EndTime));
			UpdateProperty(nameof(StartOffset));
			UpdateProperty(nameof(EndOffset));
			UpdateProperty(nameof(Position));
			// Source comes after the times, offsets and position in this sequence.
			UpdateProperty(nameof(Source));
		}


		void TearDownOldElement(Trimmer? oldElement)
		{
			if(oldElement == null)
				return;

			oldElement.PropertyChanged -= OnElementPropertyChanged;
			oldElement.ReloadRequested -= OnReloadRequested;

			ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
		}


		/// <summary>
		/// Assumes an element is attached. A null Source is ignored, and any negative time, offset
		/// or position is ignored too: an EndOffset of -1 s leaves the control's value as it was.
		/// </summary>
		void UpdateProperty(string propertyName)
		{
			var trimmer = Element as Trimmer;
			switch (propertyName)
			{
				case nameof(Source): if(trimmer!.Source != null) Source = trimmer.Source; break;
				case nameof(StartTime): if(trimmer!.StartTime >= TimeSpan.Zero) StartTime = trimmer.StartTime; break;
				case nameof(EndTime): if(trimmer!.EndTime >= TimeSpan.Zero) EndTime = trimmer.EndTime; break;
				case nameof(StartOffset): if(trimmer!.StartOffset >= TimeSpan.Zero) StartOffset = trimmer.StartOffset; break;
				case nameof(EndOffset): if(trimmer!.EndOffset >= TimeSpan.Zero) EndOffset = trimmer.EndOffset; break;
				case nameof(Position): if(trimmer!.Position >= TimeSpan.Zero) Position = trimmer.Position; break;
			}
		}
		#endregion

		#region From Trimmer To TrimmerRenderer
		void OnReloadRequested(object sender, EventArgs e) => Reload();
		/// <summary>
		/// Only StartOffset and EndOffset are copied back to the element; other ViewModel property
		/// names do nothing.
		/// </summary>
		void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			var trimmer = Element as Trimmer;
			switch (e.PropertyName)
			{
				case nameof(StartOffset): trimmer!.StartOffset = StartOffset; break;
				case nameof(EndOffset): trimmer!.EndOffset = EndOffset; break;
			}
		}
		#endregion
	}
} 
