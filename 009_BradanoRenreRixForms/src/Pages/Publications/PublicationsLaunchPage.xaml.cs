/*
 * A publications browsing page whose constructor wires a view model's navigation streams to page
 * pushes, and whose private overloads handle two nested levels by building the same page type for
 * other view models. Each constructor first inflates the XAML and adds a language toolbar item,
 * then subscribes to navigation observables, binds titles and sets BindingContext last. Convention
 * completion is confirmed through a popup that any of three signals can end.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Publications;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.Forms.Views.Interaction;
using Bradano.RenreRix.Forms.Views.Popups;
using ReactiveUI;
using System.Reactive.Disposables;
using Bradano.RenreRix.App.ViewModels;
using Bradano.RenreRix.Forms.Services.Dialog;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.App.ViewModels.Publications.Releases;
using Bradano.RenreRix.App;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.Pages.Publications
{
    public partial class PublicationsLaunchPage : ContentPage
    {
        public PublicationsLaunchPage(IPublicationsLaunchViewModel viewModel)
        {
            InitializeComponent();

            SetUpLanguageSelector(viewModel.ContentLanguage);

            // Select is lazy, so the empty Subscribe is what starts each push; every emitted view
            // model pushes a new page. The constructor used is chosen by the type of view model
            // the stream emits.
            viewModel.NavigateToPeriodicalYears
                .Select(pageVm => Navigation.PushAsync(new PublicationsLaunchPage(pageVm)))
                .Subscribe();

            viewModel.NavigateToReleases
                .Select(pageVm => Navigation.PushAsync(new PublicationsLaunchPage(pageVm)))
                .Subscribe();

            viewModel.NavigateToDownloads
                .Select(pageVm => Navigation.PushAsync(new PublicationsDownloadedPage(pageVm)))
                .Subscribe();

            viewModel.NavigateToPendingUpdates
                .Select(pageVm => Navigation.PushAsync(new PublicationsPendingUpdatesPage(pageVm)))
                .Subscribe();

            viewModel.NavigateToByType
                .Select(pageVm => Navigation.PushAsync(new PublicationsByTypePage(pageVm)))
                .Subscribe();

            // Only this constructor uses a custom title view carrying both Title and Subtitle; the
            // private overloads bind the plain page Title.
            var titleView = new Controls.TitleView();
            titleView.SetBinding(Controls.TitleView.TitleProperty, new Binding(nameof(viewModel.Title), source: viewModel));
            titleView.SetBinding(Controls.TitleView.SubtitleProperty, new Binding(nameof(viewModel.Subtitle), source: viewModel));
            NavigationPage.SetTitleView(this, titleView);

            // Loading runs on the thread pool, so the constructor returns without waiting for it.
            Task.Run(() => viewModel.TryLoadingAsync());

            BindingContext = viewModel;
        }

        private PublicationsLaunchPage(IConventionReleasesLaunchViewModel viewModel)
        {
            InitializeComponent();

            SetUpLanguageSelector(viewModel.ContentLanguage);

            SetBinding(TitleProperty, new Binding(nameof(viewModel.Title), source: viewModel));

            viewModel.NavigateToReleases
                .Select(pageVm => Navigation.PushAsync(new PublicationsConventionReleasesPage(pageVm)))
                .Subscribe();

            // Each emission shows a confirmation popup, then waits for the first of three signals:
            // confirm gives Yes, cancel gives Cancel and pops the popup without animation, and any
            // popup being popped also gives Cancel.
            viewModel.ConfirmConventionComplete.Select(async confirmVm =>
            {
                await PopupNavigation.Instance.PushAsync(
                    new ContentPopup
                    {
                        PopupContent = new ConfirmView {BindingContext = confirmVm}
                    }, true);

                // The Popped event is subscribed after the push above, so showing the popup does
                // not itself end the wait.
                await Observable.Merge(
                        confirmVm.ConfirmCommand.Select(_ => PromptOption.Yes),
                        confirmVm.CancelCommand.Select(_ => PromptOption.Cancel)
                            .Do(_ => PopupNavigation.Instance.PopSafelyAsync(false)),
                        Observable
                            .FromEventPattern<PopupNavigationEventArgs>(
                                h => PopupNavigation.Instance.Popped += h,
                                h => PopupNavigation.Instance.Popped -= h)
                            .Select(_ => PromptOption.Cancel))
                    .FirstAsync();

                // After confirm the popup is still on the stack and is popped here with animation;
                // after cancel or an outside dismissal the stack may already be empty, and this
                // check skips the second pop.
                if (PopupNavigation.Instance.PopupStack.Any())
                {
                    await PopupNavigation.Instance.PopAsync(true);
                }
            }).Subscribe();

            this.LoadOnBindingContextChanged(viewModel, null, null);

            BindingContext = viewModel;
        }

        private PublicationsLaunchPage(IPeriodicalYearsLaunchViewModel viewModel)
        {
            InitializeComponent();

            SetUpLanguageSelector(viewModel.ContentLanguage);

            SetBinding(TitleProperty, new Binding(nameof(viewModel.Title), source: viewModel));

            viewModel.NavigateToByType
                .Select(pageVm => Navigation.PushAsync(new PublicationsByTypePage(pageVm)))
                .Subscribe();

            this.LoadOnBindingContextChanged(viewModel, null, null);

            BindingContext = viewModel;
        }

        /// <summary>
        /// Each tap reads CanExecute once; if it is false the chain ends without running the
        /// command, otherwise the command's result is shown as a language selection dialog.
        /// </summary>
        private void SetUpLanguageSelector(IContentLanguageViewModel languageViewModel)
        {
            ToolbarItems.Add(new ToolbarItem
            (
                AppResources.action_languages,
                "appbar_language.png".ToPlatformPath(false),
                () => languageViewModel.SelectLanguage.CanExecute
                    .FirstAsync()
                    .Where(canExecute => canExecute)
                    .SelectMany(_ => languageViewModel.SelectLanguage.Execute())
                    .SelectMany(menu => Interactions.LanguageSelection.ShowAsDialog(menu))
                    .Subscribe()
            ));
        }
    }
}
