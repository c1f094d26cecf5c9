/*
 * Long-press recognizer that adds movement and minimum-duration thresholds to Gesture and exposes
 * Invoked as Pressed.
 */
using System;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Gestures
{
    public class LongPressGestureRecognizer : Gesture
    {
        public static readonly BindableProperty AllowableMovementProperty =
            BindableProperty.Create(nameof(AllowableMovement), typeof(int), typeof(LongPressGestureRecognizer), 0, BindingMode.OneWay);

        public static readonly BindableProperty MinimumPressDurationProperty =
            BindableProperty.Create(nameof(MinimumPressDuration), typeof(int), typeof(LongPressGestureRecognizer), 0, BindingMode.OneWay);

        /// <summary>
        /// Replaces the bindable defaults of 0 with 100 for AllowableMovement and 500 for
        /// MinimumPressDuration, so a recognizer declared without these values uses 100 and 500.
        /// </summary>
        public LongPressGestureRecognizer()
        {
            AllowableMovement = 100;
            MinimumPressDuration = 500;
        }

        public int AllowableMovement
        {
            get => (int)GetValue(AllowableMovementProperty);
            set => SetValue(AllowableMovementProperty, value);
        }

        public int MinimumPressDuration
        {
            get => (int)GetValue(MinimumPressDurationProperty);
            set => SetValue(MinimumPressDurationProperty, value);
        }

        /// <summary>
        /// Pressed forwards add and remove to Invoked, so a handler on either event receives the
        /// same invocations.
        /// </summary>
        public event EventHandler<object> Pressed
        {
            add => Invoked += value;
            remove => Invoked -= value;
        }
    }
}
