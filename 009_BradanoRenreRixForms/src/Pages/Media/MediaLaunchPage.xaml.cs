/*
 * Builds the media launch page around a media view model. A toolbar language button runs the view
 * model's language-selection command and shows the resulting menu as a dialog. Three navigation
 * streams each push a matching page onto the navigation stack. The view model is set as the
 * binding context last.
 */
using System;
using System.CodeDom.Compiler;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using ReactiveUI;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Services;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.Forms.Controls;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Dialog;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Media
{
    public partial class MediaLaunchPage : ContentPage
    {
        public MediaLaunchPage(IMediaLaunchViewModel viewModel)
        {
            InitializeComponent();
            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_languages,
                "appbar_language.png".ToPlatformPath(), () =>
                {
                    // Only the current CanExecute value is taken, so a tap while the command is
                    // disabled does nothing, and each tap ends its own subscription after one run.
                    viewModel.ContentLanguage.SelectLanguage.CanExecute
                        .FirstAsync()
                        .Where(canExecute => canExecute)
                        .SelectMany(_ => viewModel.ContentLanguage.SelectLanguage.Execute())
                        .SelectMany(menu => LanguageSelection.ShowAsDialog(menu))
                        .Subscribe();
                }));

            // Each emitted view model is wrapped in a new page and pushed; the push task is not
            // awaited.
            viewModel.NavigateToDownloads
                .Select(pageVm => Navigation.PushAsync(new MediaDownloadedPage(pageVm)))
                .Subscribe();
            viewModel.NavigateToPendingUpdates
                .Select(pageVm => Navigation.PushAsync(new MediaPendingUpdatesPage(pageVm)))
                .Subscribe();
            viewModel.NavigateToVideos
                .Select(pageVm => Navigation.PushAsync(new MediaByTypePage(pageVm)))
                .Subscribe();

            // XAML bindings resolve against the view model from here on.
            BindingContext = viewModel;
        }
    }
}
