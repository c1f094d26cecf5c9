/*
 * Backs one playlist entry in a Xamarin.Forms list. When its binding context offers a NavigateTo
 * stream, each playlist view model that stream emits pushes a PlaylistPage on the main thread. A
 * secondary select shows a rename/delete popup and then runs the view model's commands after a
 * dialog. OnBindingContextChanged and Dispose share the one stored subscription.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CommonServiceLocator;
using ReactiveUI;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Views.Playlists
{
    public partial class PlaylistsLaunchItemView : Grid, IDisposable
    {
        /// <summary>
        /// The subscription to the current binding context's NavigateTo stream. It is replaced on
        /// each context change and stays null for contexts without that stream.
        /// </summary>
        private IDisposable? _navigateSubscription;

        public PlaylistsLaunchItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes only the navigation subscription; it is null until a playlist is bound.
        /// </summary>
        public void Dispose()
        {
            _navigateSubscription?.Dispose();
        }

        /// <summary>
        /// Selecting the bound playlist opens its page, as creating one does.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Releases the old context's subscription first, so a previously bound view model can
            // no longer push pages after rebinding.
            _navigateSubscription?.Dispose();
            // Navigation is observed on the main thread. SelectMany turns each push into an
            // observable and flattens it into the stream. Subscribe has no handlers, so emissions
            // only cause navigation.
            _navigateSubscription = (BindingContext as INavigateTo<IPlaylistViewModel>)?.NavigateTo
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(playlist => Navigation.PushAsync(new PlaylistPage(playlist)).ToObservable())
                .Subscribe();
        }


        private async void OnSecondarySelect(object sender, object e)
        {
            // Any other binding context makes the gesture do nothing.
            if (BindingContext is not IPlaylistsLaunchItemViewModel viewModel)
                return;

            // The popup is anchored to MoreMenu. Its result is the chosen button's index, or null,
            // which ends the handler.
            var result =
                await CommonServiceLocator.ServiceLocator.Current
                    .GetInstance<IPopupService>()
                    .Show(new Popup(new[]
                        {
                            new PopupButton(AppResources.action_rename, PopupButtonType.Default),
                            new PopupButton(AppResources.action_delete, PopupButtonType.Destructive)
                        },
                        PopupDirection.Default, null), MoreMenu);

            if (result == null)
                return;

            // Indexes follow the button array order, so 0 is rename and 1 is delete. Any other
            // value does nothing.
            switch (result.Value)
            {
                case 0:
                    var renameResult = await Dialogs.EntryAsync(EntryDialog.Create()
                        .SetTitle(AppResources.action_rename)
                        .SetText(viewModel.Title)
                        .SetAcceptButton(AppResources.action_rename)
                        .SetCancelButton(AppResources.action_cancel)
                        .SetOnTextChanged(args =>
                        {
                            // Trims both strings before comparing, so with title "Mix", entering
                            // "Mix " is invalid, and so is blank text.
                            args.IsValid = !string.IsNullOrWhiteSpace(args.Value) &&
                                           args.Value.Trim() != viewModel.Title.Trim();
                        }));

                    // RenameCommand yields a bool. False shows the name-taken alert, and the
                    // command runs only if the dialog was accepted.
                    if (renameResult.Accepted && !await viewModel.RenameCommand.Execute(renameResult.Text))
                        await Dialogs.AlertAsync(AppResources.action_rename, AppResources.message_name_taken,
                            AppResources.action_ok);
                    break;
                case 1:
                    var deleteResult =
                        await Dialogs.ConfirmAsync(AppResources.action_delete + " " + viewModel.Title, AppResources.message_this_cannot_be_undone, AppResources.action_ok, AppResources.action_cancel);
                    // Deletion runs only after confirmation.
                    if (deleteResult.Accepted)
                        await viewModel.DeleteCommand.Execute();
                    break;
            }
        }
        
        
    }
}
