/*
 * Shows downloaded media bound to the given view model and adds a sort button to the toolbar.
 * Tapping it reads whether the sort-menu command can run, executes it if so, and shows the
 * returned menu as a popup on this page through the located popup service.
 */
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.ViewModels.Media;
using System;
using System.Linq;
using Bradano.RenreRix.Forms.Views.Library;
using Bradano.RenreRix.App.Media.Downloaded;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Bradano.RenreRix.App.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Forms.Services.Popup;
using CommonServiceLocator;

namespace Bradano.RenreRix.Forms.Pages.Media
{
    public partial class MediaDownloadedPage : ContentPage
    {
        public MediaDownloadedPage(IMediaDownloadedViewModel viewModel)
        {
            InitializeComponent();
            // FirstAsync takes one CanExecute value so each tap completes; if it is false, Where
            // drops it and no menu opens.
            ToolbarItems.Add(new ToolbarItem(
                Bradano.RenreRix.App.Strings.AppResources.action_sort_by,
                "appbar_sort.png".ToPlatformPath(),
                () => viewModel.ShowSortMenuCommand.CanExecute
                    .FirstAsync()
                    .Where(canExecute => canExecute)
                    .SelectMany(_ => viewModel.ShowSortMenuCommand.Execute())
                    .Select(menu =>
                        PopupHelper.Show(ServiceLocator.Current.GetInstance<IPopupService>(), menu, this))
                    .Subscribe()));
            // XAML bindings declared in InitializeComponent resolve against this view model.
            BindingContext = viewModel;
        }
    }
}
