/*
 * Connects a video item card's taps to its view model's commands and, while a command runs,
 * registers the handlers that turn the view model's requests into UI: popups, share sheets,
 * prompts, player navigation, playlist selection and file import. Each tap handler reads the bound
 * IMediaCardViewModel, checks the command's CanExecute, and runs Execute inside a using block
 * around AttachInteractions, so those handlers exist only while the command runs.
 * AttachInteractions bundles every subscription and handler into one CompositeDisposable. The
 * popup handlers call it again so the same handlers stay registered while the popup is being
 * shown.
 */
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.Forms.Behaviors;
using Bradano.RenreRix.Forms.Controls;
using Bradano.RenreRix.Forms.Gestures;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Popup;
using ReactiveUI.Fody.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Playlists;
using Rg.Plugins.Popup.Services;
using ReactiveUI;
using static Bradano.RenreRix.App.Strings.AppResources;
using System;
using Microsoft.AppCenter.Crashes;
using Bradano.RenreRix.App.Interaction;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Bradano.RenreRix.Forms.Pages.Playlists;
using System.Diagnostics;
using Microsoft.AppCenter.Analytics;
using Splat;
using Bradano.RenreRix.Forms.Interactions;

namespace Bradano.RenreRix.Forms.Views.Library
{
    public partial class MediaVideoItemView : Grid, IEnableLogger
    {
        public MediaVideoItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing when the binding context is not a card view model or when Select cannot
        /// execute at that moment.
        /// </summary>
        async void OnTapped(object sender, object e)
        {
            if (BindingContext is IMediaCardViewModel viewModel)
            {
                // FirstAsync takes the first CanExecute value, so a disabled command is skipped
                // rather than executed.
                if (await viewModel.MediaItem.Select.CanExecute.FirstAsync())
                {
                    // Handlers are registered before Execute so that any request the command
                    // raises finds a handler; the using removes them once Execute completes.
                    using (AttachInteractions(viewModel.MediaItem))
                    {
                        await viewModel.MediaItem.Select.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as OnTapped, applied to the more menu command.
        /// </summary>
        async void OnMenuTapped(object sender, EventArgs e)
        {
            if (BindingContext is IMediaCardViewModel viewModel)
            {
                if (await viewModel.MediaItem.ShowMoreMenu.CanExecute.FirstAsync())
                {
                    using (AttachInteractions(viewModel.MediaItem))
                    {
                        await viewModel.MediaItem.ShowMoreMenu.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as OnTapped, applied to the download menu command.
        /// </summary>
        async void OnDownloadTapped(object sender, EventArgs e)
        {
            if (BindingContext is IMediaCardViewModel viewModel)
            {
                if (await viewModel.MediaItem.ShowDownloadMenu.CanExecute.FirstAsync())
                {
                    using (AttachInteractions(viewModel.MediaItem))
                    {
                        await viewModel.MediaItem.ShowDownloadMenu.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Disposing the returned value removes every subscription and handler added here, so
        /// callers scope it with using.
        /// </summary>
        IDisposable AttachInteractions(IMediaItemViewModel viewModel)
        {
            return new CompositeDisposable(
                viewModel.ShowDownloadMenuRequested.Select(async downloadMenu =>
                {
                    // A second registration keeps the handlers in place until PopupHelper.Show
                    // completes, independent of the outer registration that ends with the command.
                    using (AttachInteractions(viewModel))
                    {
                        await PopupHelper.Show(CommonServiceLocator.ServiceLocator.Current.GetInstance<IPopupService>(), downloadMenu, this);
                    }
                }).Subscribe(),
                viewModel.ShowMoreMenuRequested.Select(async moreMenu =>
                {
                    using (AttachInteractions(viewModel))
                    {
                        // Share requests are only handled while the more menu popup's Show call is
                        // pending, and the share UI is shown relative to this view.
                        using (viewModel.ShareFile.Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this)))
                        {
                            using (viewModel.ShareLink.Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this)))
                            {
                                await PopupHelper.Show(CommonServiceLocator.ServiceLocator.Current.GetInstance<IPopupService>(), moreMenu, this);
                            }
                        }
                    }
                }).Subscribe(),
                viewModel.Prompt.RegisterHandler(async interaction =>
                {
                    // Pending update prompts use the dedicated handler with their own label; every
                    // other prompt goes to the gatekeeper handler.
                    if (interaction.Input == PromptDialog.PendingUpdate)
                    {
                        await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, label_pending_updates);
                    }
                    else
                    {
                        await PromptHandlers.HandleGatekeeperPromptAsync(interaction);
                    }
                }),
                viewModel.Inform.RegisterHandler(interaction =>
                {
                    // Informational messages are shown with the item's title.
                    return PromptHandlers.HandleInformAsync(interaction, viewModel.Title);
                }),
                viewModel.PlayRequested.ObserveOn(RxApp.MainThreadScheduler).Select(vm =>
                {
                    // Play requests are observed on the main thread because pushing the player
                    // page changes navigation.
                    return Navigation.PushPlayerAsync(vm);
                }).Subscribe(),
                viewModel.SelectPlaylistRequested.ObserveOn(RxApp.MainThreadScheduler).Select(async vm =>
                {
                    // The selector's view model loads its children before the popup page is pushed
                    // and bound to it.
                    await vm.LoadChildrenAsync();
                    await PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage
                    {
                        BindingContext = vm
                    });
                }).Subscribe(),
                viewModel.MediaImport.ImportFile.RegisterHandler(async interaction =>
                {
                    try
                    {
                        // Logs the destination path for debugging; the path may be null.
                        this.Log().Debug($"\n\n{interaction.Input.DestinationFile?.Path}\n\n");

                        // Maps the brokered file state to the interaction's result: Cancelled
                        // gives MediaImportResult.Cancelled, and any other state, completed or
                        // not, gives Success.
                        await interaction.HandleImportAsync(result => result.BrokeredFileState == global::Bradano.Meps.XPlat.Core.FileBrokerage.BrokeredFileState.Cancelled ? MediaImportResult.Cancelled : MediaImportResult.Success);
                    }
                    catch (Exception ex)
                    {
                        // The crash report carries the filename only when a destination path
                        // exists.
                        if (interaction.Input.DestinationFile?.Path != null)
                        {
                            Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string> { ["filename"] = interaction.Input.DestinationFile?.Path });
                        }
                        else
                        {
                            Crashes.TrackError(ex);
                        }
                        // The user sees the import failure prompt before the interaction receives
                        // its output.
                        await Interactions.PromptHandlers.HandleGenericErrorPromptAsync(interaction, label_import_failed);

                        this.Log().Error(ex);
                        // This runs after the error prompt closes; the import did not succeed.
                        interaction.SetOutput(MediaImportResult.Cancelled);
                    }
                }),
                viewModel.MediaImport.Inform.RegisterHandler(interaction => PromptHandlers.HandleInformAsync(interaction, viewModel.Title))
            );
        }
    }
}
