/*
 * Code-behind for a playlist page that turns the view model's observables and interactions into
 * navigation, dialogs, popups and coaching tips. The constructor wires everything once, putting
 * its subscriptions and the Prompt handler into one CompositeDisposable that Dispose tears down.
 * Handlers for the child item view models are registered again each time the child list is
 * replaced. Taps on play all, shuffle, add or replace, rename and delete call into the view model,
 * then open the player, a popup or a dialog. Failed imports, declined network gates and item
 * notices all lead to PopToThisPageIfNeededAsync, which brings the user back to this page.
 */
using CommonServiceLocator;
using Prism.Events;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services.Coaching;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.ViewModels.Navigation;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.Meps.XPlat.IO;
using Bradano.Meps.XPlat.Media.Utilities;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Essentials;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class PlaylistPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Size in bytes above which an import asks for confirmation first; with the division by
        /// 1024000 in ShowLargeFileImportConfirmationAsync, this is exactly 100 MB.
        /// </summary>
        private const long LargeFileSizeImportWarningThreshold = 102400000;

        /// <summary>
        /// Kept so that handlers and helpers outside the constructor can reach the view model
        /// passed in.
        /// </summary>
        private readonly IPlaylistViewModel _viewModel;
        /// <summary>
        /// Resolved from the service locator as the field is initialized, so it exists before the
        /// constructor body runs.
        /// </summary>
        private readonly IPopupService _popupService = ServiceLocator.Current.GetInstance<IPopupService>();
        /// <summary>
        /// Owns the constructor's subscriptions and handler registrations; disposing it stops them
        /// all together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Non-null once the user chose "just once" at the offline-mode prompt;
        /// HandleNetworkGateDialogAsync then answers that gate without showing a dialog.
        /// </summary>
        private object _offlineModeOverriddenSentinel;
        /// <summary>
        /// Same role as the offline sentinel, but for the stream-over-cellular prompt.
        /// </summary>
        private object _streamOverCellularOverriddenSentinel;
        private bool _playingAll;
        /// <summary>
        /// The control last tapped to add to the playlist, kept so the add-or-replace subscription
        /// can pass it on to AddFiles_Clicked.
        /// </summary>
        private object _addToPlaylistSender;

        /// <summary>
        /// Bindable flag that NotifyDragStarted and NotifyDragEnded switch, so XAML can highlight
        /// the add target during a drag.
        /// </summary>
        public bool AddToPlaylistHighlighted
        {
            get => (bool)GetValue(AddToPlaylistHighlightedProperty);
            set => SetValue(AddToPlaylistHighlightedProperty, value);
        }

        public void Dispose()
        {
            // Ends every subscription and handler registered with DisposeWith, including the child
            // handlers through their own nested disposables.
            _disposables?.Dispose();
        }

        public void NotifyDragStarted()
        {
            AddToPlaylistHighlighted = true;
        }

        public void NotifyDragEnded()
        {
            AddToPlaylistHighlighted = false;
        }

        public PlaylistPage(IPlaylistViewModel viewModel)
        {
            InitializeComponent();
            // Toolbar items are added before the view model is stored; they capture the parameter,
            // not the field.
            SetToolbarItems(viewModel);

            _viewModel = viewModel;    

            this.Load(viewModel, _disposables);
            // Setting the binding context after Load lets the XAML bindings resolve against this
            // view model.
            this.BindingContext = viewModel;

            Observable.FromEventPattern(
                    h => Root.Appearing += h,
                    h => Root.Appearing -= h)
                .Subscribe(_ =>
                {
                    // Artwork is refreshed each time the page appears; the task is not awaited, so
                    // appearing does not wait for it.
                    _viewModel.UpdateArtworkAsync().FireAndForget();
                })
                .DisposeWith(_disposables);

            viewModel.LearnMore
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // Asking for help in an empty playlist publishes a coaching tip with the
                    // add-to-playlist animation. The final true is passed through to the coaching
                    // tip unchanged.
                    ServiceLocator.Current.GetInstance<IEventAggregator>()
                        .GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
                        .Publish(new CoachingTip<CoachingTipPresentationPayloadLottie>(CoachingTipTrigger.UserInEmptyPlaylistRequestsCoachingTip, new CoachingTipPresentationPayloadLottie(AppResources.action_add_to_playlist, AppResources.message_whatsnew_playlists, "coach_add_to_playlist.json"), true));
                })
                .DisposeWith(_disposables);

            viewModel.PlayItem
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(async args =>
                {
                    // Opens the player in trim-capable mode, and opens it already trimming when
                    // the view model asks for that.
                    await Navigation.PushPlayerAsync(args.Player, allowTrimMode: true, openInTrimMode: args.OpenInTrimMode);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Exit pops this page off the navigation stack on the main thread.
            viewModel.Exit
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(_ => Navigation.PopAsync())
                .Subscribe()
                .DisposeWith(_disposables);

            viewModel.RenameItem.RegisterHandler(async context =>
            {
                // The current label is kept so the dialog can reject an unchanged name and so it
                // can serve as the fallback answer.
                var originalLabel = context.Input;
                var dialogResult = await Dialogs.EntryAsync(EntryDialog.Create()
                    .SetTitle(AppResources.action_rename)
                    .SetText(originalLabel)
                    .SetAcceptButton(AppResources.action_rename)
                    .SetCancelButton(AppResources.action_cancel)
                    .SetOnTextChanged(args =>
                    {
                        // Accept stays disabled for blank text or text equal to the original; "  "
                        // and the unchanged label are both invalid.
                        args.IsValid = !string.IsNullOrWhiteSpace(args.Value) && (args.Value != originalLabel);
                    }));

                // Cancelling, or accepting blank text, hands back the original label, so the view
                // model always gets a usable name.
                context.SetOutput(dialogResult.Accepted && !string.IsNullOrWhiteSpace(dialogResult.Text) ? dialogResult.Text : originalLabel);
            });

            viewModel.ShowPlaylistSelector
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(selectorVm =>
                {
                    var popupPage = new PlaylistSelectorPage
                    {
                        BindingContext = selectorVm
                    };

                    // The selector view model arrives as the payload and becomes the popup's
                    // binding context.
                    return PopupNavigation.Instance.PushAsync(popupPage);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            viewModel.ImportItem.ThrownExceptions
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(ex =>
                {
                    // On UWP a missing codec gets an install-media-extensions alert instead of
                    // navigation; any other exception sends the user back to this page.
                    if (ex is CodecNotFoundException && Device.RuntimePlatform == "UWP")
                    {
                        Dialogs.AlertAsync(AppResources.message_file_importing_title, AppResources.message_install_media_extensions, AppResources.action_ok);
                        return;
                    }

                    // PopToThisPageIfNeededAsync is cold, so Subscribe is what makes it run.
                    PopToThisPageIfNeededAsync().Subscribe();
                })
                .DisposeWith(_disposables);

            // Only imports that return false are handled here; exceptions are handled by the
            // ThrownExceptions subscription above.
            viewModel.ImportItem
                .Where(importSucceeded => !importSucceeded)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    PopToThisPageIfNeededAsync().Subscribe();
                })
                .DisposeWith(_disposables);

            var eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
            // The offline gate of Play all asks through the playlist's own prompt.
            viewModel.Prompt
                .RegisterHandler(interaction => HandleNetworkGateDialogAsync(interaction, eventAggregator))
                .DisposeWith(_disposables);

            // Either choice of the add-or-replace popup goes on to the files the user picks.
            viewModel.AddToPlaylistCommand
                .Merge(viewModel.ReplaceAllCommand)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => AddFiles_Clicked(_addToPlaylistSender, EventArgs.Empty))
                .DisposeWith(_disposables);

            // Each non-null child list gets a fresh CompositeDisposable. It stays alive until
            // ChildViewModels changes again, null included, and Finally then disposes it, so the
            // old children's handlers go away. Example: list A registers handlers into D1; when
            // list B is assigned, D1 is disposed and D2 gets B's handlers.
            viewModel
                .WhenAnyValue(vm => vm.ChildViewModels)
                .Where(childViewModels => childViewModels != null)
                .Select(childViewModels => new CompositeDisposable())
                .SelectMany(childDisposables => Observable.Return(childDisposables)
                    .Concat(Observable.Never<CompositeDisposable>())
                    .TakeUntil(viewModel.WhenAnyValue(vm => vm.ChildViewModels).Skip(1))
                    .Finally(childDisposables.Dispose))
                .Do(childDisposables =>
                {
                    // Children share the page's network-gate handler, so a "just once" answer for
                    // one item also lets through the other items and the playlist.
                    foreach (var childViewModel in viewModel.ChildViewModels)
                    {
                        childViewModel.Prompt
                            .RegisterHandler(interaction => HandleNetworkGateDialogAsync(interaction, eventAggregator))
                            .DisposeWith(childDisposables);
                        // The child is captured so HandleInformAsync can name that item's
                        // publication.
                        childViewModel.Inform
                            .RegisterHandler(interaction => HandleInformAsync(interaction, childViewModel))
                            .DisposeWith(childDisposables);
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // The presenter is looked up again for each subscribe and unsubscribe, so both calls
            // reach the instance the service locator currently returns.
            Observable.FromEventPattern(
                    h => ServiceLocator.Current.GetInstance<ICoachingTipPresenter>().Presented += h,
                    h => ServiceLocator.Current.GetInstance<ICoachingTipPresenter>().Presented -= h)
                .Do(evt =>
                {
                    // Tips are changed only while child view models exist, and only for the
                    // empty-playlist and offline-library triggers.
                    if (evt.EventArgs is ICoachingTip coachTip && viewModel.ChildViewModels != null)
                    {
                        if (coachTip.Trigger == CoachingTipTrigger.UserInEmptyPlaylistRequestsCoachingTip || coachTip.Trigger == CoachingTipTrigger.AddToPlaylistLibraryMediaOffline)
                        {
                            // The first button payload's message and button text are replaced, if
                            // it is a Lottie payload, with the missing-thumbnail message and OK.
                            var message = GeneralStrings.message_playlist_thumbnail_missing;
                            var buttonText = AppResources.action_ok;
                            ((coachTip.BarPayload as ButtonPayload)?.Buttons[0] as CoachingTipPresentationPayloadLottie)?.PopulateMessage(message);
                            ((coachTip.BarPayload as ButtonPayload)?.Buttons[0] as CoachingTipPresentationPayloadLottie)?.PopulateButton(buttonText);
                        }
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);
        }

        public async Task AddToPlaylistAsync(IList<IFile> files)
        {
            var importSucceeded = true;
            foreach (var file in files)
            {
                // The file's OpenRead is passed as a delegate, so each stream is opened by the
                // import rather than here. Imports run one at a time; one failure makes the result
                // false but the remaining files are still imported.
                importSucceeded &= await _viewModel.ImportItem.Execute(new PlaylistItemImport(file.OpenRead, file.Path, file.Name, null));
            }

            // The ImportItem subscriptions have brought the user back already; a failed import
            // makes sure of it here as well.
            if (!importSucceeded)
            {
                // With an empty list the result stays true and nothing is popped.
                await PopToThisPageIfNeededAsync();
            }
        }

        private async void OnPlayAllTapped(object sender, EventArgs e)
        {
            // Play all goes through the offline-mode gate, whose prompt is answered by
            // HandleNetworkGateDialogAsync.
            await _viewModel.InvokeCommandWithGate(
                _viewModel.PlayAll,
                _viewModel.OfflineModeGate
            );
            // Runs whatever the gate decided; MoveToPlayerPage opens nothing when no player is
            // pending.
            await MoveToPlayerPage();
        }

        private async void OnShuffleTapped(object sender, EventArgs e)
        {
            // Shuffle has no network gate and goes straight on to the pending player.
            _viewModel.OnShuffleClicked();
            await MoveToPlayerPage();
        }

        private async Task HandleNetworkGateDialogAsync(
            IInteractionContext<PromptDialog, PromptOption> interaction,
            IEventAggregator eventAggregator)
        {
            // Offline mode and streaming over cellular are the gates asked here; other dialogs
            // are left to other handlers.
            if (interaction.Input != PromptDialog.OfflineMode && interaction.Input != PromptDialog.StreamOverCellular)
            {
                return;
            }

            // Each gate keeps its own sentinel, so overriding one never answers the other. A
            // non-null one means the user already let it through since the page last appeared,
            // so the answer is given without a dialog.
            if ((interaction.Input == PromptDialog.OfflineMode ? _offlineModeOverriddenSentinel : _streamOverCellularOverriddenSentinel) != null)
            {
                // JustOnce is returned as if the user had picked it again.
                interaction.SetOutput(PromptOption.JustOnce);
                return;
            }

            // Shown on the main thread through the input dialog; the answer decides the sentinel,
            // the tip and navigation below.
            var promptResult = await ShowNetworkGateDialogAsync(interaction.Input);

            if (promptResult == PromptOption.JustOnce)
            {
                // This sets the sentinel for that gate only, before the result is reported, so
                // prompts that follow skip the dialog.
                OverrideNetworkStatus(interaction.Input);

                // The tip explains the override that was just granted, using the
                // streaming-from-cloud animation.
                var tipPayload = new CoachingTipPresentationPayloadLottie(
                    GeneralStrings.network_status_override_tip_title,
                    GeneralStrings.network_status_override_tip_description,
                    "streaming_from_cloud.json");

                eventAggregator
                    .GetEvent<CoachingTipTriggeredEvent<CoachingTipPresentationPayloadLottie>>()
                    .Publish(new CoachingTip<CoachingTipPresentationPayloadLottie>(
                        CoachingTipTrigger.AttemptPlaylistActionWhileMediaOffline,
                        tipPayload,
                        true));
            }
            else
            {
                // Every other answer, Settings included, returns the user to this page first.
                await PopToThisPageIfNeededAsync();
            }

            // The output is set before settings navigation, so the waiting command resumes with
            // the user's choice.
            interaction.SetOutput(promptResult);

            // Only the dialog's settings button asks for the settings page.
            if (promptResult == PromptOption.Settings)
            {
                eventAggregator.GetEvent<NavigationRequestEvent<Type>>()
                               .Publish(typeof(ISettingsViewModel));
            }
        }

        /// <summary>
        /// Lets the dialog's gate through until the page appears again.
        /// </summary>
        private void OverrideNetworkStatus(PromptDialog dialog)
        {
            // Anything other than OfflineMode is treated as the cellular gate;
            // HandleNetworkGateDialogAsync only calls this for those two gates.
            if (dialog == PromptDialog.OfflineMode)
            {
                // Any fresh non-null object works; only null versus non-null is ever checked.
                _offlineModeOverriddenSentinel = new object();
            }
            else
            {
                _streamOverCellularOverriddenSentinel = new object();
            }
        }

        private async Task HandleInformAsync(
            IInteractionContext<InformDialog, Unit> interaction,
            IPlaylistItemViewModel playlistItemViewModel)
        {
            // No media and an unavailable verse name the item's publication; the other notices
            // are the shared handler's. The output is set only after the dialog task completes,
            // so the item waits for the user.
            await interaction.HandleInform(interaction.Input, interaction.Input == InformDialog.NoMedia || interaction.Input == InformDialog.VerseUnavailable ? playlistItemViewModel.PublicationSubtitle : null);

            // This runs after every inform, so the user always ends up back on this page.
            await PopToThisPageIfNeededAsync();
        }

        /// <summary>
        /// Opens the player that Play all or Shuffle readied; nothing opens when none was (the
        /// gate held Play all back, or there was nothing to play).
        /// </summary>
        private async Task MoveToPlayerPage()
        {
            // The pending player is taken from the view model; null means nothing was prepared.
            var args = await _viewModel.TakePendingPlayerAsync();
            if (args != null)
            {
                // Opens with the same trim settings as the PlayItem subscription.
                await Navigation.PushPlayerAsync(args.Player, allowTrimMode: true, openInTrimMode: args.OpenInTrimMode);
            }
        }

        private void SetToolbarItems(IPlaylistViewModel viewModel)
        {
            // Both items share priority 0 and the default order, so their order on the toolbar is
            // the order they are added in.
            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_rename,
                "appbar_playlist_rename.png".ToPlatformPath(),
                () =>
                {
                    // The async void method starts and is not awaited; the toolbar callback
                    // returns at once.
                    RenamePlaylistAsync(viewModel);
                },
                priority: 0,
                order: ToolbarItemOrder.Default));
            ToolbarItems.Add(new ToolbarItem(
                AppResources.action_delete,
                "appbar_delete.png".ToPlatformPath(),
                () =>
                {
                    DeletePlaylistAsync(viewModel);
                },
                priority: 0,
                order: ToolbarItemOrder.Default));
        }

        /// <summary>
        /// Asks for the playlist's new name as the playlists page does; a name already taken is
        /// told.
        /// </summary>
        private static async void RenamePlaylistAsync(IPlaylistViewModel viewModel)
        {
            // The current title seeds the dialog and is read again on each keystroke for the
            // unchanged-name check.
            var result = await Dialogs.EntryAsync(EntryDialog.Create()
                .SetTitle(AppResources.action_rename)
                .SetText(viewModel.Title)
                .SetAcceptButton(AppResources.action_rename)
                .SetCancelButton(AppResources.action_cancel)
                .SetOnTextChanged(args => args.IsValid = !string.IsNullOrWhiteSpace(args.Value) && args.Value != viewModel.Title));

            // The view model returns false when the name is taken; a cancelled dialog skips both
            // the rename and the alert.
            if (result.Accepted && !await viewModel.RenamePlaylistAsync(result.Text))
            {
                await Dialogs.AlertAsync(AppResources.action_rename, AppResources.message_name_taken, AppResources.action_ok);
            }
        }

        private async void DeletePlaylistAsync(IPlaylistViewModel viewModel)
        {
            // The confirmation title is the delete action plus the playlist title, joined by a
            // space.
            var result = await Dialogs.ConfirmAsync(AppResources.action_delete + " " + viewModel.Title,
                AppResources.message_this_cannot_be_undone, AppResources.action_ok, AppResources.action_cancel);

            if (result.Accepted)
            {
                // The playlist is deleted before the page is popped, so the user never returns to
                // a page whose playlist is gone.
                await viewModel.DeletePlaylistAsync();
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Cold and single-step: the empty Start moves the work to the main thread, and the async
        /// selector becomes one value that Concat awaits. Only one page is popped, and only when
        /// this page is not on top of the stack.
        /// </summary>
        private IObservable<Unit> PopToThisPageIfNeededAsync() =>
            Observable.Start(() => { }).ObserveOn(RxApp.MainThreadScheduler)
                .Select(async _ =>
                {
                    if (Navigation.NavigationStack.LastOrDefault() != this)
                    {
                        await Navigation.PopAsync();
                    }

                    return Unit.Default;
                })
                .Concat();

        /// <summary>
        /// Photo picking gives a one-item array, or null when no photo comes back. File picking
        /// allows several files: platform video types plus 3GP, PNG, JPEG and HEIC/HEIF, named by
        /// MIME type, UTI or extension for each platform.
        /// </summary>
        private async Task<IReadOnlyList<FileResult>> PickMediaAsync(MediaPickerType pickerType)
        {
            try
            {
                switch (pickerType)
                {
                    case MediaPickerType.Photos:
                        var photoResult = await MediaPicker.PickPhotoAsync();
                        return photoResult == null ? null : new[] { photoResult };
                    case MediaPickerType.Files:
                        var result = await FilePicker.PickMultipleAsync(new PickOptions {
                                FileTypes = new FilePickerFileType(
                                    new Dictionary<DevicePlatform, IEnumerable<string>>
                                    {
                                        {
                                            DevicePlatform.Android, FilePickerFileType.Videos.Value
                                                .Concat(new[] {"video/3gpp", "image/png", "image/jpeg", "image/heic", "image/heif"})
                                        },
                                        {
                                            DevicePlatform.iOS, FilePickerFileType.Videos.Value
                                                .Concat(new[] {"public.3gpp", "public.png", "public.jpeg", "public.heic", "public.heif", "public.movie"})
                                        },
                                        {
                                            DevicePlatform.UWP, FilePickerFileType.Videos.Value
                                                .Concat(new[] {".3gp", ".png", ".jpg", ".jpeg", ".jfif", ".heic", ".heif"})
                                        }
                                    })
                            });
                        // A null picker result makes ToList throw inside the try, so it also ends
                        // as a null return.
                        return result.ToList();
                }
            }
            catch (Exception)
            {
                // Every picker exception is turned into null, so callers cannot tell a failure
                // from a cancelled pick.
                return null;
            }

            // Reached only for enum values that neither case matches.
            throw new InvalidOperationException($"Media picker type is not valid: {pickerType}");
        }

        private enum MediaPickerType
        {
            Photos,
            Files
        }

        private async void OnAddToPlaylistTapped(object sender, EventArgs e)
        {
            // The files are picked next to the button tapped, whichever choice is made.
            _addToPlaylistSender = sender;
            // Both commands are passed to the popup as its two choices: the first for replacing
            // everything, the last for appending.
            var replaceChoice = _viewModel.ReplaceAllCommand.Execute().Enlist();
            var addChoice = _viewModel.AddToPlaylistCommand.Execute().Enlist();

            var popupPage = new PlaylistAction(AppResources.action_add_or_replace, AppResources.action_add_to_playlist, AppResources.action_add_or_replace_tip, AppResources.playlist_entire_curated_description, AppResources.add_replace_glyph_file, replaceChoice, AppResources.playlist_append_confirm_action, AppResources.playlist_append_global_confirm_action, addChoice);
            // Initialize is called before the push, so the popup is set up when it shows.
            popupPage.Initialize();

            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(popupPage);
        }

        private async Task<bool> CheckAddToPlaylistAsync(System.IO.Stream mediaStream)
        {
            // Only streams above the threshold ask for confirmation; others return true at once.
            if (mediaStream.Length > LargeFileSizeImportWarningThreshold)
            {
                if (Device.RuntimePlatform == "Android")
                {
                    // On Android the confirmation waits one second before showing.
                    await Task.Delay(1000);
                }
                // Declining returns false; accepting falls through to true.
                if (!await ShowLargeFileImportConfirmationAsync(mediaStream.Length))
                    return false;
            }
            return true;
        }

        private async Task<bool> ShowLargeFileImportConfirmationAsync(Int64 byteSize)
        {
            var result = await Dialogs.ConfirmAsync(
                AppResources.message_large_file_warning_title,
                AppResources.message_large_file_warning.Replace("{size}", (byteSize / 1024000).ToString() + " MB"),
                AppResources.action_import_anyway,
                AppResources.action_cancel);

            // True only when the import-anyway button was chosen.
            return result.Accepted;
        }
    }
}
