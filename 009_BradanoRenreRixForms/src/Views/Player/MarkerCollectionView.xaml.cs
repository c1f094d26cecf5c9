/*
 * Exposes a CollectionView's focus changes, downward scrolls and marker scroll-to requests as
 * observables. Native code pushes focus through NotifyNativeFocused. Scrolls are filtered from the
 * base event. Scroll-to requests are replayed to late subscribers.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Bradano.RenreRix.App.Player.Markers;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;

namespace Bradano.RenreRix.Forms.Views.Player
{
	public class MarkerCollectionView : CollectionView
	{
		private readonly Subject<bool> _focused = new Subject<bool>();

		/// <summary>
		/// A buffer size of one means a subscriber joining after a request still receives the
		/// latest marker.
		/// </summary>
		private readonly ReplaySubject<IMediaMarkerViewModel> _scrollToItemRequest = new ReplaySubject<IMediaMarkerViewModel>(1);

		public MarkerCollectionView()
		{
			ScrollToItemRequests = _scrollToItemRequest.AsObservable();
			BackgroundColor = (Color)Application.Current.Resources["TransparentBlack800"];

			// Native focus changes are pushed through _focused
			Focused = _focused.AsObservable();

			// Map scrolled events to just the signals we are looking for
			Scrolled = Observable.FromEventPattern<
												ItemsViewScrolledEventArgs
											>(h => base.Scrolled += h, h => base.Scrolled -= h)

			                     // Only emit next values on downwards scrolling
			                     .Where(e => e.EventArgs.VerticalDelta > 0)

			                     // Unit signal for each downward scroll
			                     .Select(_ => Unit.Default);
		}

		public IObservable<bool> Focused { get; }

		/// <summary>
		/// Hides the base event, so callers that hold this control as its base type still get the
		/// raw event.
		/// </summary>
		public new IObservable<Unit> Scrolled { get; }

		public IObservable<IMediaMarkerViewModel> ScrollToItemRequests { get; }

		public void NotifyNativeFocused(bool focused)
		{
			_focused.OnNext(focused);
		}

		protected override void OnScrollToRequested(ScrollToRequestEventArgs e)
		{
			base.OnScrollToRequested(e);

			// Items that are not marker view models are scrolled to by the base class but are not
			// forwarded.
			if (e.Item is IMediaMarkerViewModel vm)
			{
				_scrollToItemRequest.OnNext(vm);
			}
		}

	}
}
