/*
 * Shows how much of a span has been trimmed from each end as two light gray bars inside an
 * absolute layout. Changing Duration, StartOffset or EndOffset recomputes both bars. The left
 * bar's width is StartOffset as a fraction of Duration and the right bar's width is EndOffset as a
 * fraction of Duration, each clamped to the range 0 through 1.
 */
namespace Bradano.RenreRix.Forms.Controls
{
    using System;
    using Xamarin.Forms;

    public class TrimIndicatorView : AbsoluteLayout
    {
        public static readonly BindableProperty DurationProperty =
            BindableProperty.Create(nameof(Duration), typeof(TimeSpan), typeof(TrimIndicatorView), propertyChanged: OnPropertyChanged);

        public static readonly BindableProperty StartOffsetProperty =
            BindableProperty.Create(nameof(StartOffset), typeof(TimeSpan), typeof(TrimIndicatorView), propertyChanged: OnPropertyChanged);

        public static readonly BindableProperty EndOffsetProperty =
            BindableProperty.Create(nameof(EndOffset), typeof(TimeSpan), typeof(TrimIndicatorView), propertyChanged: OnPropertyChanged);

        private const int DefaultHeight = 5;

        private readonly Frame _leftFrame;
        private readonly Frame _rightFrame;

        public TrimIndicatorView()
        {
            _leftFrame = new Frame { BackgroundColor = Color.LightGray, CornerRadius = 0, HasShadow = false };
            _rightFrame = new Frame { BackgroundColor = Color.LightGray, CornerRadius = 0, HasShadow = false };

            // Position and width are proportional but height is not, so the height passed to
            // SetLayoutBounds is in device units, taken from HeightRequest.
            SetLayoutFlags(_leftFrame, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            SetLayoutFlags(_rightFrame, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);

            Children.Add(_leftFrame);
            Children.Add(_rightFrame);

            // -1 is HeightRequest's unset value, so a new view gets a height of 5 units.
            if (HeightRequest == -1)
            {
                HeightRequest = DefaultHeight;
            }
        }

        public TimeSpan Duration
        {
            get => (TimeSpan)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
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

        static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is TrimIndicatorView view))
            {
                return;
            }

            view.RefreshIndicator();
        }

        void RefreshIndicator()
        {
            // A zero Duration would divide by zero, so the bars keep their previous bounds until a
            // nonzero Duration arrives.
            if (Duration == TimeSpan.Zero)
            {
                return;
            }

            var start = StartOffset.TotalMilliseconds / Duration.TotalMilliseconds;
            if (start < 0)
            {
                start = 0;
            }
            else if (start > 1)
            {
                start = 1;
            }

            var end = EndOffset.TotalMilliseconds / Duration.TotalMilliseconds;
            if (end < 0)
            {
                end = 0;
            }
            else if (end > 1)
            {
                end = 1;
            }

            // A zero fraction hides its bar instead of laying out a zero-width frame.
            _leftFrame.IsVisible = start != 0;
            _rightFrame.IsVisible = end != 0;

            SetLayoutBounds(_leftFrame, new Rectangle(0, 0, start, HeightRequest));
            // A proportional x of 1 puts the bar's right edge on the layout's right edge. Example:
            // Duration 10 s, StartOffset 2 s and EndOffset 3 s give fractions of 0.2 and 0.3, so
            // gray covers the leftmost 20% and the rightmost 30%.
            SetLayoutBounds(_rightFrame, new Rectangle(1, 0, end, HeightRequest));
        }
    }
}
