namespace Bradano.RenreRix.Forms.Controls
{
    using Xamarin.Forms;

    /// <summary>
    ///     A view that displays a stroked rectangle.
    /// </summary>
    public class StrokedBorderView : View
    {
        /// <summary>
        ///     Identifies the <see cref="StrokeColor"/> property.
        /// </summary>
        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(StrokedBorderView), Color.Black);

        /// <summary>
        /// Identifies the <see cref="StrokeLength"/> property.
        /// </summary>
        public static readonly BindableProperty StrokeLengthProperty =
            BindableProperty.Create(nameof(StrokeLength), typeof(double), typeof(StrokedBorderView), 5.0);

        /// <summary>
        ///     Gets or sets the stroke color.
        /// </summary>
        public Color StrokeColor
        {
            // Defaults to black when never set, as registered above.
            get => (Color)GetValue(StrokeColorProperty);
            set => SetValue(StrokeColorProperty, value);
        }

        /// <summary>
        ///     Gets or sets the stroke length.
        /// </summary>
        public double StrokeLength
        {
            // Defaults to 5.0. Any double is stored as given, and zero or negative lengths are not
            // rejected here.
            get => (double)GetValue(StrokeLengthProperty);
            set => SetValue(StrokeLengthProperty, value);
        }
    }
}
