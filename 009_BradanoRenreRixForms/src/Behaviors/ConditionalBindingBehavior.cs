/*
 * Re-applies conditional setters whenever one watched bindable property of a visual element
 * changes. On attach the default setter runs once. The element's PropertyChanged events are then
 * wrapped in an Rx observable and filtered to ObservedProperty's name, and each match passes the
 * property's current value to ApplyValidSetters. Detaching disposes the subscription, which
 * removes the handler.
 */
namespace Bradano.RenreRix.Forms.Behaviors
{
    using System;
    using System.Reactive.Linq;
    using Xamarin.Forms;

    /// <summary>
    /// A behavior that allows for setting properties based on a observed property's value
    /// </summary>
    [ContentProperty(nameof(Setters))]
    public class ConditionalBindingBehavior : ConditionalBehavior<VisualElement>
    {
        IDisposable _childPropertyChangedSubscription;

        public BindableProperty ObservedProperty { get; set; }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            DefaultSetter?.Apply(bindable);

            // ObservedProperty must be set before the first change arrives, since the filter reads
            // its name on every event.
            _childPropertyChangedSubscription =
                Observable.FromEvent<System.ComponentModel.PropertyChangedEventHandler,
                        System.ComponentModel.PropertyChangedEventArgs>(
                        handler => (s, e) => handler(e),
                        handler => bindable.PropertyChanged += handler,
                        handler => bindable.PropertyChanged -= handler)
                    .Where(e => e.PropertyName == ObservedProperty.PropertyName)
                    .Subscribe(e => ApplyValidSetters(bindable.GetValue(ObservedProperty), bindable));

            base.OnAttachedTo(bindable);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            _childPropertyChangedSubscription?.Dispose();
            base.OnDetachingFrom(bindable);
        }
    }
}
