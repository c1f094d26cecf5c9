/*
 * Tap recognizer that adds a required tap count to Gesture and exposes Invoked as Tapped.
 */
using System;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Gestures
{
    public class TapGestureRecognizer : Gesture
    {
        public static readonly BindableProperty NumberOfTapsRequiredProperty =
            BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 0, BindingMode.OneWay);

        /// <summary>
        /// Sets one tap with one touch, replacing the bindable defaults of 0.
        /// </summary>
        public TapGestureRecognizer()
        {
            NumberOfTapsRequired = 1;
            NumberOfTouchesRequired = 1;
        }

        public int NumberOfTapsRequired
        {
            get => (int)GetValue(NumberOfTapsRequiredProperty);
            set => SetValue(NumberOfTapsRequiredProperty, value);
        }

        /// <summary>
        /// Tapped is Invoked under another name.
        /// </summary>
        public event EventHandler<object> Tapped
        {
            add => Invoked += value;
            remove => Invoked -= value;
        }
    }
}
