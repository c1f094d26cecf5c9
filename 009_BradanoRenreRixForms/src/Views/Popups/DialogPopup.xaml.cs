/*
 * Hosts any view inside a popup frame, caps its measured height and also serves as a bool-to-font
 * converter. Show builds the frame on the main thread, sets the given view and view model, pushes
 * it in a new popup page and emits it once the push finishes. The popup is then popped the first
 * time the view model's Dismiss emits.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Popups
{
	public partial class DialogPopup : Frame, IValueConverter
	{

		public static readonly BindableProperty MaxHeightProperty = BindableProperty.Create(
			nameof(MaxHeight), typeof(double), typeof(DialogPopup), defaultValue: 637.0, defaultBindingMode: BindingMode.OneWay);

		public DialogPopup()
		{
			InitializeComponent();
		}

		public View PopupContent
		{
			get => ContentContainer.Content;
			set => ContentContainer.Content = value;
		}

		public double MaxHeight
		{
			get => (double)GetValue(MaxHeightProperty);
			set => SetValue(MaxHeightProperty, value);
		}

		/// <summary>
		/// The returned observable is cold, so nothing is built or pushed until it is subscribed,
		/// and each subscription pushes a separate popup.
		/// </summary>
		public static IObservable<DialogPopup> Show(View content, DialogPopupViewModel dialogViewModel)
		{
			return Observable.Return(Unit.Default)
				.ObserveOn(RxApp.MainThreadScheduler)
				.SelectMany(async _ =>
				{
					var dialog = new DialogPopup
					{
						PopupContent = content,
						BindingContext = dialogViewModel
					};
					await PopupNavigation.Instance.PushAsync(new PopupPage { Content = dialog }, true);
					// Take(1) means only the first Dismiss pops the popup, without animation, and
					// the subscription then completes.
					dialogViewModel
						.Dismiss
						.Take(1)
						.ObserveOn(RxApp.MainThreadScheduler)
						.SelectMany(__ => PopupNavigation.Instance.PopSafelyAsync(false).ToObservable())
						.Subscribe();
					return dialog;
				});
		}

		//Converter to bool to font attribute
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool v)
			{
				return v && v ? FontAttributes.Bold : FontAttributes.None;
			}

			// Null or non-bool values fall through to normal weight.
			return FontAttributes.None;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The converter only supports one-way bindings.
			throw new NotSupportedException();
		}

#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.
		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
#pragma warning restore RCS1046 // Asynchronous method name should end with 'Async'.
		{
			// The parent's height offer is clamped to MaxHeight, so an offer of 900 with the
			// default 637 is measured as 637, while an offer of 400 passes unchanged.
			return base.OnMeasure(widthConstraint, Math.Min(heightConstraint, MaxHeight));
		}
	}
}
