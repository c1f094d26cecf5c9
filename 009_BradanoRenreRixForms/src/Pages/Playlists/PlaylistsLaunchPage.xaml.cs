/*
 * Shows the playlists launch screen, where a toolbar button and a clicked handler both run the
 * same create-playlist flow. That flow asks for a name in an entry dialog, passes it to the view
 * model, then opens the new playlist's page or shows a name-taken alert. The constructor's view
 * model also becomes the binding context and loads when the page appears.
 */
using System;

using Xamarin.Forms;

using Bradano.RenreRix.App.ViewModels.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Markup;
using Bradano.Meps.XPlat.Plugins;

namespace  Bradano.RenreRix.Forms.Pages.Playlists
{
    public partial class PlaylistsLaunchPage : ContentPage
    {
        public PlaylistsLaunchPage(IPlaylistsLaunchViewModel viewModel)
        {
            InitializeComponent();

            // The toolbar action uses the constructor's view model, while the clicked handler
            // reads it back from BindingContext.
            ToolbarItems.Add(
                new ToolbarItem(AppResources.action_create_a_playlist,
                                "appbar_plus.png".ToPlatformPath(), () => { PromptCreatePlaylist(viewModel); },
                                ToolbarItemOrder.Default));
           
            this.LoadOnAppearing(viewModel);
            BindingContext = viewModel;
        }

        async void PromptCreatePlaylist(IPlaylistsLaunchViewModel viewModel)
        {
            var entryResult = await Dialogs.EntryAsync(
                EntryDialog.Create().SetTitle(AppResources.action_create_a_playlist)
                .SetPlaceholder(AppResources.label_playlist_name)
                .SetAcceptButton(AppResources.action_create)
                .SetCancelButton(AppResources.action_cancel)
                .SetOnTextChanged(args => args.IsValid = !string.IsNullOrWhiteSpace(args.Value)));

            var name = entryResult.Text;

            //Check if cancelled
            if (!entryResult.Accepted || string.IsNullOrWhiteSpace(name))
                return;

            var createResult = await viewModel.CreatePlaylistAsync(name);

            // Any result that is not a PlaylistViewModel is reported as a taken name.
            if (createResult is PlaylistViewModel newPlaylist)
            {
                await Navigation.PushAsync(new PlaylistPage(newPlaylist));
            }
            else
            {
                await Dialogs.AlertAsync(AppResources.action_create,
                                         AppResources.message_name_taken,
                                         AppResources.action_ok);
            }
        }

        void OnCreatePlaylistClicked(object sender, EventArgs e)
        {
            // Does nothing if the binding context is not an IPlaylistsLaunchViewModel.
            if (BindingContext is IPlaylistsLaunchViewModel viewModel)
            {
                PromptCreatePlaylist(viewModel);
            }
        }
    }
}
