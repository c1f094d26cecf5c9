/*
 * Keeps the behavior's binding context equal to that of the element it is attached to, so bindings
 * on the behavior resolve against the element's data. The element is held in AssociatedObject from
 * attach until detach. Meanwhile a handler on its BindingContextChanged event copies each new
 * context across.
 */
namespace Bradano.RenreRix.Forms.Behaviors
{
    using System;
    using Xamarin.Forms;

    public class BehaviorBase<T> : Behavior<T> where T : BindableObject
    {
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);

            AssociatedObject = bindable;

            if (bindable.BindingContext != null)
            {
                BindingContext = bindable.BindingContext;
            }

            bindable.BindingContextChanged += OnBindableObjectBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.BindingContextChanged -= OnBindableObjectBindingContextChanged;
            AssociatedObject = null;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Copies from the element instead of keeping whatever value the behavior itself was
            // given.
            BindingContext = AssociatedObject.BindingContext;
        }

        void OnBindableObjectBindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();
        }
    }
}
