/*
 * A toolbar item that shows or hides itself on its page's toolbar, driven by a bound IsVisible
 * property. The constructor checks its arguments, binds IsVisible to the given path and then sets
 * the binding context, so the source value flows in. When the value changes, a static handler
 * updates the page's ToolbarItems on the main thread. The item is inserted when it becomes visible
 * and is missing, and removed when it becomes hidden and present.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Controls
{
    public class BindableToolbarItem : ToolbarItem
    {

        /// <summary>
        /// The default is false, so a bound false raises no change and never touches the toolbar.
        /// TwoWay lets IsVisible set in code write back to the source path.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(
                                                                            nameof(IsVisible),
                                                                            typeof(bool),
                                                                            typeof(BindableToolbarItem),
                                                                            false,
                                                                            BindingMode.TwoWay,
                                                                            null,
                                                                            OnIsVisibleChanged);

        public BindableToolbarItem(Page page, string name, string icon, System.Action activated, object bindingContext, string bindingPath)
            : base(name, icon, activated, ToolbarItemOrder.Default, 0)
        {

            Page = page ?? throw new ArgumentNullException(nameof(page));

            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }
            if (bindingPath == null)
            {
                throw new ArgumentNullException(nameof(bindingPath));
            }
            // The binding is attached before the context is assigned, so the path is resolved
            // once, against the given object. If the value differs from the default false, the
            // change handler fires.
            SetBinding(IsVisibleProperty, new Binding(bindingPath));
            BindingContext = bindingContext;
        }

        public bool IsVisible
        {
            get
            {
                return (bool)GetValue(IsVisibleProperty);
            }

            set
            {
                SetValue(IsVisibleProperty, value);
            }
        }

        /// <summary>
        /// This is the page whose ToolbarItems collection the handler edits; the constructor
        /// guarantees it is not null.
        /// </summary>
        private Page Page { get; }

        private static void OnIsVisibleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is BindableToolbarItem bindableToolbarItem))
            {
                return;
            }

            var isVisible = (bool)newValue;

            // The collection edit is queued on the main thread, so the toolbar changes after this
            // handler returns, not inside it.
            Device.BeginInvokeOnMainThread(() =>
            {
                var toolbarItems = bindableToolbarItem.Page.ToolbarItems;
                // The Contains checks make repeated shows or hides harmless: the item is never
                // added twice and never removed when absent.
                if (isVisible && !toolbarItems.Contains(bindableToolbarItem))
                {
                    // The item goes in at index 0, so an item shown later sits before items
                    // already on the toolbar.
                    toolbarItems.Insert(0, bindableToolbarItem);
                }
                else if (!isVisible && toolbarItems.Contains(bindableToolbarItem))
                {
                    toolbarItems.Remove(bindableToolbarItem);
                }
            });
        }
    }
}
