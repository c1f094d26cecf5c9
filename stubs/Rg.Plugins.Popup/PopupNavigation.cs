// Stand-in for Rg.Plugins.Popup PopupNavigation, written from this app's callers. Popups are kept
// in a stack and shown over Xamarin.Forms navigation as modal pages of the application's main page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        /// <summary>The popups shown, bottom first.</summary>
        IReadOnlyList<PopupPage> PopupStack { get; }

        event EventHandler<PopupNavigationEventArgs> Pushed;

        event EventHandler<PopupNavigationEventArgs> Popped;

        Task PushAsync(PopupPage page, bool animate = true, bool sendAppearingEvents = true);

        /// <summary>Removes the top popup; throws when none is shown.</summary>
        Task PopAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }

        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        private static readonly Lazy<IPopupNavigation> Default = new Lazy<IPopupNavigation>(() => new ModalPopupNavigation());

        public static IPopupNavigation Instance => Default.Value;

        private sealed class ModalPopupNavigation : IPopupNavigation
        {
            private readonly List<PopupPage> _stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack
            {
                get
                {
                    lock (_stack)
                    {
                        return _stack.ToArray();
                    }
                }
            }

            public event EventHandler<PopupNavigationEventArgs> Pushed;

            public event EventHandler<PopupNavigationEventArgs> Popped;

            public async Task PushAsync(PopupPage page, bool animate = true, bool sendAppearingEvents = true)
            {
                if (page == null)
                {
                    throw new ArgumentNullException(nameof(page));
                }
                lock (_stack)
                {
                    if (_stack.Contains(page))
                    {
                        throw new InvalidOperationException("The popup is shown already.");
                    }
                    _stack.Add(page);
                }

                // Rg.Plugins.Popup draws popups on a platform layer of its own and leaves
                // Xamarin.Forms navigation alone. This stub instead pushes each popup as a modal
                // page of the main page, so popups appear in Navigation.ModalStack. With no
                // application or main page, the popup is only recorded and announced.
                var navigation = Application.Current?.MainPage?.Navigation;
                if (navigation != null)
                {
                    try
                    {
                        await navigation.PushModalAsync(page, animate);
                    }
                    catch
                    {
                        lock (_stack)
                        {
                            _stack.Remove(page);
                        }
                        throw;
                    }
                }
                if (sendAppearingEvents)
                {
                    page.SendAppearing();
                }
                page.SendAppearingAnimationEnd();
                Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }

            public Task PopAsync(bool animate = true)
            {
                var top = PopupStack.LastOrDefault();
                // With no popup shown this throws InvalidOperationException, where
                // Rg.Plugins.Popup throws IndexOutOfRangeException.
                if (top == null)
                {
                    throw new InvalidOperationException("No popup is shown.");
                }
                return RemovePageAsync(top, animate);
            }

            public async Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                lock (_stack)
                {
                    if (!_stack.Remove(page))
                    {
                        throw new InvalidOperationException("The popup is not shown.");
                    }
                }

                var navigation = Application.Current?.MainPage?.Navigation;
                // Only the top modal page can be taken off; a popup under another modal page stays
                // there until that page is gone.
                if (navigation != null && navigation.ModalStack.LastOrDefault() == page)
                {
                    await navigation.PopModalAsync(animate);
                }
                page.SendDisappearing();
                Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }
        }
    }
}
