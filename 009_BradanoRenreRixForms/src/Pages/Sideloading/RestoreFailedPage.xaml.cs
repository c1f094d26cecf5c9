/*
 * Popup page that binds to a new RestoreFailedViewModel and removes itself from the popup stack
 * when closed.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.RenreRix.Forms.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Sideloading {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestoreFailedPage : PopupPage {

        public RestoreFailedPage() {
            InitializeComponent();
            // Each page instance builds its own view model.
            this.BindingContext = new RestoreFailedViewModel();
        }

        /// <summary>
        /// Declared async void because it is an event handler.
        /// </summary>
        async void OnCloseClicked( object sender, EventArgs e ) {
            await PopupNavigation.Instance.PopSafelyAsync(false);
        }
    }
}
