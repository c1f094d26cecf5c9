/*
 * Every menu overload ignores its anchor and goes through ShowMenuAsync. That method pushes a
 * MenuPopup on the main thread and waits until the popup disappears. The result is the index of
 * the tapped button, or null when the menu closed without a choice. ShowAsync and
 * DisplaySelectActionMenu turn that result into -1 or the chosen text. WaitForDismissPopup waits
 * separately for the popup holding a given dialog to leave the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.Forms.Views.Popups;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Popup
{
    /// <summary>
    /// Shows popup menus as Rg.Plugins.Popup pages, on the main thread: the title, then one button
    /// a choice. A tap outside the menu closes it without a choice.
    /// </summary>
    public sealed class PopupService : IPopupService
    {
        public Task<int?> Show(IPopup popup, IViewController anchor) => ShowMenuAsync(popup);

        public Task<int?> Show(IPopup popup, IPageController anchor, int anchorToolbarItemIndex) => ShowMenuAsync(popup);

        public Task<int?> Show(IPopup popup, Page popupPage, ToolbarContext context = ToolbarContext.Top) => ShowMenuAsync(popup);

        /// <summary>
        /// A close without a choice gives -1 here instead of null.
        /// </summary>
        public async Task<int> ShowAsync(IPopup popup, View anchor) => await ShowMenuAsync(popup) ?? -1;

        public async Task<string> DisplaySelectActionMenu(string title, IList<string> items, View anchor)
        {
            var index = await ShowMenuAsync(new Popup(items.Select(item => new PopupButton(item)).ToList(), title: title));
            // The buttons are built from items in order, so the index maps straight back to its
            // text.
            return index is int chosen ? items[chosen] : null;
        }

        public Task WaitForDismissPopup(DialogPopup dialog)
        {
            // Continuations run asynchronously, so awaiting code does not run inside the Popped
            // handler.
            var dismissed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<PopupNavigationEventArgs> onPopped = null;
            onPopped = (sender, e) =>
            {
                // Pages are matched by their Content reference, not by the page itself.
                if (e.Page.Content == dialog)
                {
                    PopupNavigation.Instance.Popped -= onPopped;
                    dismissed.TrySetResult(true);
                }
            };
            // The handler is added before the stack check, so a pop that happens between the two
            // is not missed.
            PopupNavigation.Instance.Popped += onPopped;

            // If no page on the stack holds the dialog, the task completes at once and the handler
            // is removed.
            if (PopupNavigation.Instance.PopupStack.All(page => page.Content != dialog))
            {
                PopupNavigation.Instance.Popped -= onPopped;
                dismissed.TrySetResult(true);
            }

            return dismissed.Task;
        }

        private static Task<int?> ShowMenuAsync(IPopup popup) =>
            Device.InvokeOnMainThreadAsync(async () =>
            {
                var page = new MenuPopup(popup);
                await PopupNavigation.Instance.PushAsync(page);
                // Pushing returns as soon as the popup shows; this second await lasts until it
                // disappears.
                return await page.Closed;
            });

        private sealed class MenuPopup : PopupPage
        {
            private readonly TaskCompletionSource<int?> _closed = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Stays null until a button is tapped, and null is the result an outside tap gives.
            /// </summary>
            private int? _choice;

            public MenuPopup(IPopup popup)
            {
                var menu = new StackLayout { BackgroundColor = Color.White, VerticalOptions = LayoutOptions.Center, Margin = 24 };
                if (!string.IsNullOrEmpty(popup.Title))
                {
                    menu.Children.Add(new Label { Text = popup.Title, FontAttributes = FontAttributes.Bold });
                }

                // The index is captured per button and becomes the result when that button is
                // tapped.
                foreach (var (button, index) in popup.Buttons.Select((button, index) => (button, index)))
                {
                    var view = new Button
                    {
                        Text = button.Text,
                        TextColor = button.Button == PopupButtonType.Destructive ? Color.Red : Color.Default,
                        FontAttributes = button.Button == PopupButtonType.Selected ? FontAttributes.Bold : FontAttributes.None,
                    };
                    view.Clicked += async (sender, e) =>
                    {
                        // Only the first tap counts; taps during the removal leave the choice as
                        // it is.
                        if (_choice == null)
                        {
                            _choice = index;
                            await PopupNavigation.Instance.RemovePageAsync(this);
                        }
                    };
                    menu.Children.Add(view);
                }

                Content = menu;
            }

            public Task<int?> Closed => _closed.Task;

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
                // TrySetResult makes a second disappearance harmless.
                _closed.TrySetResult(_choice);
            }
        }
    }
}
