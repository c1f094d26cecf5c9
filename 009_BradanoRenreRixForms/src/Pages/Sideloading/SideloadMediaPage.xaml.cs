/*
 * Popup page that binds its compiled XAML to the SideloadMediaViewModel it is given, and disposes
 * that view model when the page itself is disposed.
 */
using System;

using Rg.Plugins.Popup.Pages;

using Bradano.RenreRix.App.ViewModels.Sideloading;

using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Sideloading
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SideloadMediaPage
        : PopupPage, IDisposable
    {
        private readonly SideloadMediaViewModel _viewModel;

        public SideloadMediaPage(SideloadMediaViewModel viewModel)
        {
            InitializeComponent();
            // Stores the same view model in a field so Dispose can reach it later.
            BindingContext = _viewModel = viewModel;
        }

        public void Dispose()
        {
            _viewModel.Dispose();
        }
    }
}
