namespace Bradano.RenreRix.Forms.Behaviors
{
    using Xamarin.Forms;

    /// <summary>
    ///     Provides attached properties for the <see cref="ProgressBar"/> class for showing animated progress.
    /// </summary>
    public static class AnimatedProgress
    {
        /// <summary>
        ///     Identifies the <see cref="ValueProperty"/> property.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
            BindableProperty.CreateAttached("Value", typeof(double), typeof(AnimatedProgress),
                0.0, BindingMode.OneWay, null, OnPropertyChanged);

        /// <summary>
        ///     Gets the <see cref="ValueProperty"/> value for the specified element.
        /// </summary>
        /// <param name="view">The object whose property is to be gotten.</param>
        /// <returns>The value of the property.</returns>
        public static double GetValue(BindableObject view)
        {
            return (double) view.GetValue(ValueProperty);
        }

        /// <summary>
        ///     Sets the <see cref="ValueProperty"/> value for the specified element.
        /// </summary>
        /// <param name="view">The object whose property is to be set.</param>
        /// <param name="value">The value to set.</param>
        public static void SetValue(BindableObject view, object value)
        {
            // The value is typed as object here, but the property is registered as a double with a
            // 0.0 default.
            view.SetValue(ValueProperty, value);
        }

        /// <summary>
        ///     Applies animation on the progress bar when the property is updated.
        /// </summary>
        /// <param name="bindable">The object whose property was changed.</param>
        /// <param name="oldValue">The old property value.</param>
        /// <param name="newValue">The new property value.</param>
        static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Targets that are not progress bars, and values that are not doubles, are ignored.
            if (!(bindable is ProgressBar progressBar) || !(newValue is double value))
            {
                return;
            }

            // Cancel animation
            try
            {
                // Stops any running animation first, so an earlier animation cannot keep moving
                // the bar after a new value arrives.
                progressBar.CancelAnimations();

                // Decreases jump straight to the value, and only increases animate. Example: 0.2
                // to 0.6 eases over 750 ms with SinOut, while 0.6 to 0.2 is immediate.
                if (value < progressBar.Progress)
                {
                    progressBar.Progress = value;
                }
                else
                {
                    progressBar.ProgressTo(value, 750, Easing.SinOut);
                }
            }
            catch
            {
                // Suppress any exceptions
            }
        }
    }
}
