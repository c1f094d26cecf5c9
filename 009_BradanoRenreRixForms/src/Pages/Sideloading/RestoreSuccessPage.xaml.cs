/*
 * A popup page that shows the restore result with its own view model, and closes without animation
 * when Close is clicked.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Sideloading {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestoreSuccessPage : PopupPage {

        public RestoreSuccessPage() {
            InitializeComponent();
            // The view model is created here instead of being passed in.
            this.BindingContext = new RestoreSuccessViewModel();
        }

        async void OnCloseClicked( object sender, EventArgs e ) {
            await PopupNavigation.Instance.PopSafelyAsync(false);
        }
    }
}
