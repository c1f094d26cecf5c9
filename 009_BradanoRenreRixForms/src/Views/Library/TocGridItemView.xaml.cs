/*
 * Backs a library grid tile: a tap or a long press/right click on the bound media item runs the
 * view model's commands, and the item's interaction requests are tied to Forms UI only while such
 * a command runs. A tap runs Select when it can execute. A long press merges the download menu
 * options (requested only for idle items) with the more-menu options into one popup shown through
 * the popup service. Dismissing that popup dismisses both source menus in turn. Handlers come from
 * AttachInteractions and are disposed when the handler method finishes.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Interactions;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Splat;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Subjects;
using System.Reactive;

namespace Bradano.RenreRix.Forms.Views.Library
{
    public partial class TocGridItemView : ContentView, IEnableLogger
	{
		public TocGridItemView()
		{
			InitializeComponent();
        }

        /// <summary>
        /// Reads only the first value CanExecute yields. If Select is unavailable, nothing is
        /// attached or run.
        /// </summary>
        private async void OnTapped(object sender, object e)
        {
            if (BindingContext is IMediaItemViewModel viewModel)
            {
                var isAvailable = await viewModel.Select.CanExecute.FirstAsync();
                if (isAvailable)
                {
                    // The handlers stay registered until Execute completes, so prompts raised
                    // during selection have a receiver.
                    using var interactions = AttachInteractions(viewModel);
                    await viewModel.Select.Execute();
                }
            }
        }

        private async void OnLongPressedOrRightClicked(object sender, object e)
        {
            if (BindingContext is IMediaItemViewModel viewModel)
            {
                using var interactions = AttachInteractions(viewModel);

                // Starts with an empty menu, so Take(1) below still gets a value when the download
                // menu is never requested. Replay(1) keeps only the latest value. When a download
                // menu does arrive, it replaces the empty one.
                var downloadMenu = Observable.Replay(
                        Observable.Concat(
                            Observable.Return(
                                SimpleOptionMenuViewModel.Create(
                                    Array.Empty<IMenuOptionViewModel>())),
                            viewModel.ShowDownloadMenuRequested),
                        1);

                // Has no default, so the combine step waits until ShowMoreMenu has produced a
                // menu.
                var moreMenu = viewModel.ShowMoreMenuRequested
                    .Replay(1);

                // Connecting before the commands execute makes sure menus emitted during Execute
                // are captured and not missed.
                using var downloadConnector = downloadMenu.Connect();
                using var moreConnector = moreMenu.Connect();

                // Download options are offered only for items not downloaded yet.
                if (viewModel.VisualState == LibraryItemVisualState.Idle)
                {
                    await viewModel.ShowDownloadMenu.Execute();
                }

                await viewModel.ShowMoreMenu.Execute();

                // Download options come first, then more-menu options. For example, download [A,
                // B] plus more [C] gives a popup listing A, B, C.
                var popupMenu = await downloadMenu
                    .Take(1)
                    .Select(menu => menu.Options)
                    .SelectMany(downloadOptions => moreMenu
                        .Take(1)
                        .Select(menu => downloadOptions.Concat(menu.Options)))
                    .Select(options => SimpleOptionMenuViewModel.Create(options.ToArray()))
                    .FirstAsync();

                // Reacts only to the first dismissal. It then executes the download menu's Dismiss
                // and, after it, the more menu's Dismiss.
                popupMenu.Dismiss
                    .Take(1)
                    .SelectMany(_ => downloadMenu.Take(1))
                    .SelectMany(menu => menu.Dismiss.Execute())
                    .SelectMany(_ => moreMenu.Take(1))
                    .SelectMany(menu => menu.Dismiss.Execute())
                    .Subscribe();

                // Share handlers stay subscribed only until the awaited popup Show call completes
                // and the method returns. They are skipped when an enclosing page handles item
                // requests itself.
                using var shareFile = viewModel.ShareFile
                    .Where(_ => !this.IsOnPageHandlingItemRequests())
                    .Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this));

                using var shareLink = viewModel.ShareLink
                    .Where(_ => !this.IsOnPageHandlingItemRequests())
                    .Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this));

                await CommonServiceLocator.ServiceLocator.Current.GetInstance<IPopupService>().Show(popupMenu, this);
            }
        }

        /// <summary>
        /// Disposing the returned CompositeDisposable removes every handler and subscription at
        /// once. Play and playlist requests are filtered the same way as sharing and are moved to
        /// the main thread before touching navigation.
        /// </summary>
        private IDisposable AttachInteractions(IMediaItemViewModel viewModel)
        {
            return new CompositeDisposable(
                viewModel.Prompt.RegisterHandler(async interaction =>
                {
                    // Pending-update prompts get the pending-updates label. Every other prompt
                    // input goes to the gatekeeper handler.
                    if (interaction.Input == PromptDialog.PendingUpdate)
                    {
                        await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, AppResources.label_pending_updates);
                    }
                    else
                    {
                        await PromptHandlers.HandleGatekeeperPromptAsync(interaction);
                    }
                }),
                viewModel.Inform.RegisterHandler(interaction => PromptHandlers.HandleInformAsync(interaction, viewModel.Title)),
                viewModel.PlayRequested
                    .Where(_ => !this.IsOnPageHandlingItemRequests())
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(vm => Navigation.PushPlayerAsync(vm, false, false, false))
                    .Subscribe(),
                viewModel.SelectPlaylistRequested
                    .Where(_ => !this.IsOnPageHandlingItemRequests())
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(async vm =>
                    {
                        // Children are loaded before the selector page is pushed, so the page
                        // binds to a populated view model.
                        await vm.LoadChildrenAsync();
                        await PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage
                        {
                            BindingContext = vm
                        });
                    })
                    .Subscribe(),
                viewModel.MediaImport.ImportFile.RegisterHandler(async interaction =>
                {
                    var result = await MediaImportHelper.SaveLocalFileAsync(interaction.Input);
                    // Only a Cancelled brokered state reports Cancelled. Every other state reports
                    // Success.
                    switch (result.BrokeredFileState)
                    {
	                    case BrokeredFileState.Cancelled:
		                    interaction.SetOutput(RenreRix.App.Library.MediaImportResult.Cancelled);
		                    break;
	                    default:
		                    interaction.SetOutput(RenreRix.App.Library.MediaImportResult.Success);
		                    break;
                    }
                }),
                viewModel.MediaImport.Inform.RegisterHandler(interaction => PromptHandlers.HandleInformAsync(interaction, viewModel.Title))
            );
        }
    }
}
