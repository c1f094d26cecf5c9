/*
 * Shows the app's modal UI for backup restore, media sideloading, publication tables of contents
 * and simple alerts. Restore and sideload dialogs are popup pages pushed on the UI thread. Each
 * one waits on an observable of its view model to learn the outcome or when to pop. The table of
 * contents goes onto the navigation stack of the current navigation state, and alerts go through a
 * shared dialog helper.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using CommonServiceLocator;
using ReactiveUI;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Publications;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Navigation;
using Bradano.RenreRix.Forms.Pages.Publications;
using Bradano.RenreRix.Forms.Pages.Sideloading;
using Bradano.RenreRix.Forms.Utilities;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Core;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.RenreRix.Services.UserData;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Plugins;

using ValidationResponse = Bradano.RenreRix.Services.UserData.ValidationResponse;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    public class ViewPresentationService : IViewPresentationService
    {
        private readonly IServiceNavigation _navigation;
        private readonly IPublicationNavigationViewModelGenerator _tocGenerator;

        public ViewPresentationService(
            IServiceNavigation navigation = null,
            IPublicationNavigationViewModelGenerator pubViewModelGenerator = null)
        {
            // Parameters left null fall back to the service locator, so it must be configured
            // before the parameterless form is constructed.
            _navigation = navigation ?? ServiceLocator.Current.GetInstance<IServiceNavigation>();
            _tocGenerator = pubViewModelGenerator ?? ServiceLocator.Current.GetInstance<IPublicationNavigationViewModelGenerator>();
        }

        public async Task<bool> ShowRestoreConfirmDialogAsync(ValidationResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            var restoreConfirmViewModel = new RestoreConfirmViewModel(response);
            await UIThread.RunAsync(async () =>
            {
                var page = new RestoreConfirmPage(restoreConfirmViewModel);

                // This is subscribed before the page is pushed. Take(1) limits it to a single pop,
                // marshalled to the main thread, after which the subscription completes.
                restoreConfirmViewModel.Dismiss
                    .Take(1)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .SelectMany(_ => PopupNavigation.Instance.PopSafelyAsync(false).ToObservable())
                    .Subscribe();

                await PopupNavigation.Instance.PushAsync(page);
            });
            // This waits for the first confirmation value. Closing the popup is handled separately
            // by the Dismiss subscription, not here.
            return await restoreConfirmViewModel.RestoreConfirmed.Take(1);
        }

        public async Task ShowRestoreResultDialogAsync(bool success)
        {
            await UIThread.RunAsync(async () =>
            {
                // Success and failure each get their own popup, and neither is popped here.
                var page = success
                    ? (PopupPage)new RestoreSuccessPage()
                    : new RestoreFailedPage();

                await PopupNavigation.Instance.PushAsync(page);
            });
        }

        public async Task ShowSideloadMediaDialogAsync(List<IFile> mediaFiles)
        {
            var viewModel = new SideloadMediaViewModel(mediaFiles);
            // The completion observable is taken before the page is shown, and only its first
            // value is awaited after TryLoadingAsync.
            var completion = viewModel.SideloadingCompleted;

            PopupPage page = null;
            await UIThread.RunAsync(async () =>
            {
                page = new SideloadMediaPage(viewModel);

                await PopupNavigation.Instance.PushAsync(page);
            });

            // Loading starts only once the popup has been pushed, and the popup is popped after
            // the first completion value.
            await viewModel.TryLoadingAsync();
            await completion.Take(1);
            // The pop is unanimated, and the page is disposed once it is off the popup stack.
            await UIThread.RunAsync(async () =>
            {
                await PopupNavigation.Instance.PopSafelyAsync(false);
            });

            ((IDisposable)page)?.Dispose();
        }

        public async Task ShowPublicationTocAsync(IPublicationCard pubCard)
        {
            if (pubCard == null) throw new ArgumentNullException(nameof(pubCard));

            // This takes the first navigation state, builds the table-of-contents view model from
            // the card, and then pushes PublicationTocPage onto that state's navigation stack on
            // the main thread.
            await _navigation.CurrentNavigation
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(async state =>
                {
                    var toc = await _tocGenerator.CreateToc(pubCard);
                    return state.Navigation.PushAsync(new PublicationTocPage(toc));
                })
                .FirstAsync();
        }

        /// <summary>
        /// The three alerts share one shape: each is dispatched to the UI thread and has a title, a
        /// message and a single OK button.
        /// </summary>
        public Task ShowWrongFileDialogAsync() =>
            UIThread.DispatchAsync(async () => await Dialogs.AlertAsync(
                AppResources.message_file_wrong_title,
                AppResources.message_file_wrong,
                AppResources.action_ok));

        public Task ShowInstallationFailedDialogAsync() =>
            UIThread.DispatchAsync(async () => await Dialogs.AlertAsync(
                AppResources.message_install_failure_title,
                AppResources.message_install_failure,
                AppResources.action_ok));

        /// <summary>
        /// Only this alert takes its title from the caller.
        /// </summary>
        public Task ShowNotNewerThanPreviouslyInstalledDialog(string title) =>
            UIThread.DispatchAsync(async () => await Dialogs.AlertAsync(
                title,
                AppResources.message_sideload_older_than_current,
                AppResources.action_ok));
    }
}
