/*
 * Declares a view that only carries two points and two colors as bindable properties, and nothing
 * in it draws them or reacts to them. Each property is created without a change callback. Each CLR
 * property is a plain wrapper over GetValue and SetValue, so bindings and direct assignments go
 * through the same store.
 */
namespace Bradano.RenreRix.Forms.Controls
{
    using Xamarin.Forms;

    public class ScrimView : View
    {
        /// <summary>
        /// No default value is passed, so each of these properties starts at its type's default.
        /// </summary>
        public static readonly BindableProperty StartPointProperty =
            BindableProperty.Create(nameof(StartPoint), typeof(Point), typeof(ScrimView));

        public static readonly BindableProperty EndPointProperty =
            BindableProperty.Create(nameof(EndPoint), typeof(Point), typeof(ScrimView));

        public static readonly BindableProperty StartColorProperty =
            BindableProperty.Create(nameof(StartColor), typeof(Color), typeof(ScrimView));

        public static readonly BindableProperty EndColorProperty =
            BindableProperty.Create(nameof(EndColor), typeof(Color), typeof(ScrimView));

        public Point StartPoint
        {
            get => (Point)GetValue(StartPointProperty);
            set => SetValue(StartPointProperty, value);
        }

        public Point EndPoint
        {
            get => (Point)GetValue(EndPointProperty);
            set => SetValue(EndPointProperty, value);
        }

        public Color StartColor
        {
            get => (Color)GetValue(StartColorProperty);
            set => SetValue(StartColorProperty, value);
        }

        public Color EndColor
        {
            get => (Color)GetValue(EndColorProperty);
            set => SetValue(EndColorProperty, value);
        }
    }
}
