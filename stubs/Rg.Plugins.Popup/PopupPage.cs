// Stand-in for Rg.Plugins.Popup PopupPage, written from this app's callers and XAML.
using System;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>A page shown over the current page; the area around its content is the background.</summary>
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty HasSystemPaddingProperty =
            BindableProperty.Create(nameof(HasSystemPadding), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public event EventHandler BackgroundClicked;

        /// <summary>Whether the content keeps clear of the status and navigation bars.</summary>
        public bool HasSystemPadding
        {
            get => (bool)GetValue(HasSystemPaddingProperty);
            set => SetValue(HasSystemPaddingProperty, value);
        }

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        /// <summary>
        /// A tap outside the content: raises BackgroundClicked, then removes the popup when
        /// OnBackgroundClicked says so. The device stand-in calls this.
        /// </summary>
        public Task SendBackgroundClick()
        {
            BackgroundClicked?.Invoke(this, EventArgs.Empty);
            return OnBackgroundClicked() && PopupNavigation.Instance.PopupStack.Contains(this)
                ? PopupNavigation.Instance.RemovePageAsync(this)
                : Task.CompletedTask;
        }

        /// <summary>Runs once the popup has been shown.</summary>
        protected virtual void OnAppearingAnimationEnd()
        {
        }

        /// <summary>Returns whether a background tap closes the popup.</summary>
        protected virtual bool OnBackgroundClicked() => CloseWhenBackgroundIsClicked;

        internal void SendAppearingAnimationEnd() => OnAppearingAnimationEnd();
    }
}
