/*
 * Base for bindable gesture recognizers: when a platform handler calls Invoke, it runs an optional
 * command and raises an Invoked event. Assigning the View property makes sure that view carries
 * one GesturesEffect, through which the routing-effect mechanism can attach platform code.
 * Subclasses add their own thresholds and expose Invoked under their own event names.
 */
using System;
using Bradano.RenreRix.Forms.Effects;
using System.Linq;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Gestures
{
    public abstract class Gesture : Element, IGestureRecognizer
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(Gesture), defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(Gesture), defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Defaults to 0 here. TapGestureRecognizer sets it to 1, and LongPressGestureRecognizer
        /// leaves it at 0.
        /// </summary>
        public static readonly BindableProperty NumberOfTouchesRequiredProperty =
            BindableProperty.Create(nameof(NumberOfTouchesRequired), typeof(int), typeof(Gesture), defaultValue: 0, defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty ViewProperty =
            BindableProperty.Create(nameof(View), typeof(View), typeof(Gesture), defaultBindingMode: BindingMode.OneWay, propertyChanged: OnViewChanged);

        public System.Windows.Input.ICommand Command
        {
            get => (System.Windows.Input.ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public View View
        {
            get => (View)GetValue(ViewProperty);
            set => SetValue(ViewProperty, value);
        }

        public int NumberOfTouchesRequired
        {
            get => (int)GetValue(NumberOfTouchesRequiredProperty);
            set => SetValue(NumberOfTouchesRequiredProperty, value);
        }

        public event EventHandler<object> Invoked;

        /// <summary>
        /// The command runs only when it is present and CanExecute returns true for
        /// CommandParameter. Invoked is raised in every case, with the view as sender and
        /// CommandParameter as the argument, so event subscribers also see invocations the command
        /// refused.
        /// </summary>
        public void Invoke(View sender)
        {
            var command = Command;
            if (command != null && command.CanExecute(CommandParameter))
            {
                command.Execute(CommandParameter);
            }

            Invoked?.Invoke(sender, CommandParameter);
        }

        /// <summary>
        /// The effect is added only if the view has none yet, so several gestures on one view share
        /// a single GesturesEffect. A null new value adds nothing. The previous view keeps its
        /// effect.
        /// </summary>
        static void OnViewChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue == null)
            {
                return;
            }

            // The cast to Element holds because the property is typed View.
            var effects = ((Element)newValue).Effects;
            if (effects.Any(effect => effect is GesturesEffect) == false)
            {
                effects.Add(new GesturesEffect());
            }
        }
    }
}
