/*
 * Turns taps on a library table-of-contents row into commands on its
 * LibraryMediaTocListItemViewModel, and connects that view model's interactions and navigation
 * streams to popups, dialogs, a file picker and page navigation. The connecting happens in
 * ActivateIfRequired on the first tap, not when the row is bound. It is undone by
 * DeactivateIfRequired whenever the binding context changes. Each registration goes into both the
 * view model's Disposables and this view's own CompositeDisposable, so the view can drop its
 * handlers when it is reused for another item. The _activated flag stops handlers from being
 * registered twice for one binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CommonServiceLocator;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Forms.Services;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.ViewModels.Library.NextGen;
using Bradano.RenreRix.Forms.ViewModels.Player;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;

namespace Bradano.RenreRix.Forms.Views.Library
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TocListItemView : Grid, IEnableLogger
    {
        /// <summary>
        /// True once the handlers are registered for the current binding context; set only at the
        /// end of ActivateIfRequired and reset by DeactivateIfRequired.
        /// </summary>
        private bool _activated = false;
        /// <summary>
        /// Holds every handler registration and subscription made in ActivateIfRequired; it is
        /// cleared rather than disposed so it can be filled again after a rebind.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public TocListItemView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Dropping the handlers on every binding change keeps a reused row from answering
            // prompts of an item it no longer shows; the next tap registers them again against the
            // new view model.
            DeactivateIfRequired();
        }

        private void OnTapped(object sender, EventArgs e)
        {
            // A tap with no binding context, or one of another type, does nothing.
            if (!(BindingContext is LibraryMediaTocListItemViewModel viewModel))
            {
                return;
            }

            // Activation has to come before the command, because the command may raise
            // interactions that need these handlers to be present.
            ActivateIfRequired(viewModel);

            // Items already on the device, including ones that have an update, play at once; every
            // other state goes through Select, the same command the download button uses.
            if ((viewModel.CurrentVisualState == LibraryItemVisualState.Local) || (viewModel.CurrentVisualState == LibraryItemVisualState.LocalUpdatable))
            {
                viewModel.Play.InvokeCommand();
            }
            else
            {
                viewModel.Select.InvokeCommand();
            }
        }

        private void OnDownloadTapped(object sender, EventArgs e)
        {
            if (!(BindingContext is LibraryMediaTocListItemViewModel viewModel))
            {
                return;
            }

            // Same rule as in OnTapped: register the handlers before running a command that may
            // prompt.
            ActivateIfRequired(viewModel);

            viewModel.Select.InvokeCommand();
        }

        private void OnMenuTapped(object sender, EventArgs e)
        {
            if (!(BindingContext is LibraryMediaTocListItemViewModel viewModel))
            {
                return;
            }

            ActivateIfRequired(viewModel);

            // ShowMoreMenu is answered through PromptMenuSelection, which is handled by the second
            // handler registered below.
            viewModel.ShowMoreMenu.InvokeCommand();
        }

        private void ActivateIfRequired(LibraryMediaTocListItemViewModel viewModel)
        {
            if (_activated)
            {
                return;
            }

            viewModel.PromptMenuSelection.RegisterHandler(async interaction =>
            {
                // This handler only answers menus that offer a video size or an import option.
                // Otherwise it leaves the output unset, and ReactiveUI passes the interaction on
                // to the other registered handler.
                if (interaction.Input.Any(option => option.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected || option.OutputType == LibraryItemMenuOutput.Type.ResolutionSelected))
                {
                    // Options with no VideoMetadata payload, such as the import option, are
                    // dropped here. Sorting by frame height puts button i at metadata[i]; for
                    // payloads of 720 and 360, the buttons read 360 then 720, and index 1 means
                    // 720.
                    var metadata = interaction.Input
                        .Select(option => option.GetPayload<VideoMetadata>())
                        .Where(m => m != null)
                        .OrderBy(m => m.FrameHeight)
                        .ToArray();
                    
                    // Each button label joins the download action text, the size label and a
                    // formatted file size.
                    var buttons = metadata
                       .Select(m => new PopupButton($"{AppResources.action_download} {m.Label} ({FileSize.GetLabel(m.FileSize)})", PopupButtonType.Default))
                       .ToList();

                    // The import button is appended after all size buttons, so its index always
                    // equals metadata.Length.
                    if (interaction.Input.Any(option => option.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected))
                    {
                        buttons.Add(new PopupButton(AppResources.action_import_file, PopupButtonType.Default));
                    }

                    var sheet = new Services.Popup.Popup(buttons, PopupDirection.Default, AppResources.message_select_video_size_title);

                    // The branches below treat -1 as a dismissed popup and any other value as the
                    // index of the pressed button.
                    var buttonPressedIndex = await ServiceLocator.Current.GetInstance<IPopupService>().ShowAsync(sheet, BindableView);

                    if (buttonPressedIndex == -1)
                    {
                        interaction.SetOutput(LibraryItemMenuOutput.Dismissed);
                    }
                    else if (buttonPressedIndex == metadata.Length)
                    {
                        // With three size buttons, the import button has index 3, which equals
                        // metadata.Length, so this branch returns the original import option.
                        interaction.SetOutput(interaction.Input.First(option => option.OutputType == LibraryItemMenuOutput.Type.ImportFileSelected));
                    }
                    else
                    {
                        // The answer is matched back to an input option by frame height, because
                        // metadata was filtered and reordered and no longer lines up with Input;
                        // if two options share a height, First returns the earlier one in Input.
                        var outputType = interaction.Input
                            .First(option => option.OutputType == LibraryItemMenuOutput.Type.ResolutionSelected && option.GetPayload<VideoMetadata>().FrameHeight == metadata[buttonPressedIndex].FrameHeight);
                        interaction.SetOutput(outputType);
                    }
                }
            })
            .DisposeWith(viewModel.Disposables)
            .DisposeWith(_disposables);

            viewModel.PromptMenuSelection.RegisterHandler(async interaction =>
            {
                // This is a reference comparison: the handler answers only when the interaction
                // input is the very MoreMenuOptions instance of this view model.
                if (interaction.Input == viewModel.MoreMenuOptions)
                {
                    // A single array snapshot is used both to build the buttons and to look up the
                    // pressed index, so both follow the same order.
                    var moreMenu = viewModel.MoreMenuOptions.ToArray();
                    var options = new List<PopupButton>();

                    foreach (var o in moreMenu)
                    {
                        // Any option that is not add-to-playlist is labelled and styled as delete.
                        var label = o.OutputType == LibraryItemMenuOutput.Type.AddToPlaylistSelected
                            ? AppResources.action_add_to_playlist
                            : AppResources.action_delete;

                        var type = o.OutputType == LibraryItemMenuOutput.Type.AddToPlaylistSelected
                            ? PopupButtonType.Default
                            : PopupButtonType.Destructive;

                        options.Add(new PopupButton(label, type));
                    }

                    var sheet = new Services.Popup.Popup(options, PopupDirection.Default);

                    var buttonPressedIndex = await ServiceLocator.Current.GetInstance<IPopupService>().ShowAsync(sheet, BindableView);

                    if (buttonPressedIndex == -1)
                    {
                        interaction.SetOutput(LibraryItemMenuOutput.Dismissed);
                    }
                    else
                    {
                        // The buttons were built one per entry of moreMenu, so the pressed index
                        // selects the matching option.
                        interaction.SetOutput(moreMenu[buttonPressedIndex]);
                    }
                }
            })
            .DisposeWith(viewModel.Disposables)
            .DisposeWith(_disposables);

            viewModel.Prompt.RegisterHandler(async interaction =>
            {
                // The shared helper handles the pending-update prompt and its output, which is why
                // the handler returns here.
                if (interaction.Input == PromptDialog.PendingUpdate)
                {
                    await PromptHandlers.HandlePendingUpdatePromptAsync(interaction, UpdateItemType.Video, viewModel.Title
                    );

                    return;
                }

                // Prompt kinds not listed here throw inside the handler.
                var result = interaction.Input switch
                {
                    PromptDialog.OfflineMode => await Dialogs.ConfirmAsync(ConfirmDialog.Create()
                        .OfflineModePrompt()),
                    PromptDialog.StreamOverCellular => await Dialogs.ConfirmAsync(ConfirmDialog.Create()
                        .StreamOverCellularPrompt()),
                    PromptDialog.DownloadOverCellular => await Dialogs.ConfirmAsync(ConfirmDialog.Create()
                        .DownloadOverCellularPrompt()),
                    _ => throw new ArgumentOutOfRangeException("Alert not implemented.")
                };

                // Positive maps to Settings and Neutral to JustOnce; any other action, including a
                // dismissal, maps to Cancel.
                if (result.Button.Action == DialogButtonAction.Positive)
                {
                    interaction.SetOutput(PromptOption.Settings);
                }
                else if (result.Button.Action == DialogButtonAction.Neutral)
                {
                    interaction.SetOutput(PromptOption.JustOnce);
                }
                else
                {
                    interaction.SetOutput(PromptOption.Cancel);
                }
            })
            .DisposeWith(viewModel.Disposables)
            .DisposeWith(_disposables);

            viewModel.Inform.RegisterHandler(async interaction =>
            {
                // Each alert case sets its Unit output only after the alert closes; kinds not
                // listed throw.
                switch (interaction.Input)
                {
                    case InformDialog.NoInternet:
                        await Dialogs.AlertAsync(AlertDialog.Create().NoInternet());
                        interaction.SetOutput(Unit.Default);
                        break;
                    case InformDialog.RequestTimedOut:
                        await Dialogs.AlertAsync(AlertDialog.Create().RequestTimedOut());
                        interaction.SetOutput(Unit.Default);
                        break;
                    case InformDialog.InstallationFailed:
                        await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailed());
                        interaction.SetOutput(Unit.Default);
                        break;
                    case InformDialog.InstallationFailedInsufficientSpace:
                        await Dialogs.AlertAsync(AlertDialog.Create().InstallationFailedInsufficientSpace());
                        interaction.SetOutput(Unit.Default);
                        break;
                    case InformDialog.PublicationUnavailable:
                        await Dialogs.AlertAsync(AlertDialog.Create().PublicationUnavailable());
                        interaction.SetOutput(Unit.Default);
                        break;
                    case InformDialog.NoMedia:
                        // NoMedia is acknowledged without showing any dialog.
                        interaction.SetOutput(Unit.Default);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Alert not implemented.");
                }
            })
            .DisposeWith(viewModel.Disposables)
            .DisposeWith(_disposables);

            ((INavigateTo<IPlayerViewModel>)viewModel).NavigateTo
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async vm =>
                {
                    // On UWP the player is pushed on the application's current navigation; on
                    // other platforms it is pushed on this view's own Navigation.
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        await Application.Current.GetCurrentNavigation().PushPlayerAsync(vm);
                    }
                    else
                    {
                        await Navigation.PushPlayerAsync(vm);
                    }
                })
                .Subscribe()
                .DisposeWith(viewModel.Disposables)
                .DisposeWith(_disposables);

            ((INavigateTo<IPlaylistSelectorViewModel>)viewModel).NavigateTo
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async vm =>
                {
                    // The selector's children are loaded before its page is pushed, so the page
                    // opens with its list already filled.
                    await vm.LoadChildrenAsync();
                    await PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage
                    {
                        BindingContext = vm
                    });
                })
                .Subscribe()
                .DisposeWith(viewModel.Disposables)
                .DisposeWith(_disposables);

            viewModel.ImportFile.RegisterHandler(async interaction =>
            {
                // The picker is anchored to this element's native view and limited to Jwpub files,
                // and the two items of the interaction input are passed on as further arguments.
                var nativeViewService = ServiceLocator.Current.GetInstance<INativeViewService>();

                var file = await FileBroker.Current
                    .PickFileAsync<object>(nativeViewService.GetNativeView(this), FileTypeFilter.Jwpub, interaction.Input.Item1, interaction.Input.Item2);

                // Whatever the picker returns becomes the interaction output unchanged.
                interaction.SetOutput(file);
            })
            .DisposeWith(viewModel.Disposables)
            .DisposeWith(_disposables);

            // The flag is set only after every registration has been made.
            _activated = true;
        }

        private void DeactivateIfRequired()
        {
            if (!_activated)
            {
                return;
            }

            // Clear disposes each registration made in ActivateIfRequired and empties the set,
            // which leaves it ready for the next activation.
            _disposables.Clear();

            _activated = false;
        }
    }
}
