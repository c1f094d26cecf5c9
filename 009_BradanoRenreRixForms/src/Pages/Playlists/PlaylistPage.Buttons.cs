/*
 * Page handlers that import media files into the bound playlist view model, start playback in
 * order or shuffled, and build the list cell templates. An import asks the user for a source
 * through a popup (UWP goes straight to files), picks files, checks each one and passes the
 * accepted ones to the view model's ImportItem command. Play and shuffle share the _playingAll
 * flag, so only one playback request runs at a time. Both templates get resources through
 * FindStaticResource, which looks in the page before the application.
 */
using Plugin.Settings.Abstractions;
using ReactiveUI;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Services;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Controls;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Views.Playlists;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Linq;
using Bradano.Meps.XPlat.Plugins;
using System.Reactive.Linq;
using Observable = System.Reactive.Linq.Observable;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Subjects;
using ReactiveUI.Legacy;
using System.Reactive.Disposables;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    public partial class PlaylistPage : ContentPage
    {
        private async void AddFiles_Clicked(object sender, EventArgs e)
        {
            var viewModel = BindingContext as IPlaylistViewModel;
            // Both a playlist view model and an IViewController sender are required, because the
            // popup is anchored to the tapped control.
            if (viewModel is null || !(sender is IViewController control))
            {
                return;
            }

            // If the popup returns no value, this stays null and nothing is picked.
            int? type = null;
            if (Device.RuntimePlatform != Device.UWP)
            {
                // The result is cast straight to MediaPickerType below, so the buttons must line
                // up with that enum's values.
                type = await _popupService.Show(new Popup(new PopupButton[]
                {
                    new PopupButton(AppResources.action_add_from_photos, PopupButtonType.Default),
                    new PopupButton(AppResources.action_add_from_files, PopupButtonType.Default)
                }, PopupDirection.Default, null), control);
            }
            else
            {
                type = (int)MediaPickerType.Files;
            }

            if (type.HasValue)
            {
                var files = await PickMediaAsync((MediaPickerType)type);
                if (files != null)
                {
                    // One try wraps the whole loop, so a failure while opening or checking any
                    // file stops the remaining files and shows a single alert.
                    try
                    {
                        foreach (var fileResult in files)
                        {
                            using (var stream = await fileResult.OpenReadAsync())
                            {
                                if (await CheckAddToPlaylistAsync(stream))
                                {
	                                // The checking stream is disposed when its using block ends,
	                                // so the import gets a factory that opens a fresh stream on
	                                // demand. Errors from the command become false and never reach
	                                // the alert.
	                                await viewModel.ImportItem.Execute(
	                                        new PlaylistItemImport(() => fileResult.OpenReadAsync(), fileResult.FullPath, fileResult.FileName,
                                            null))
		                                    .Catch(Observable.Return(false));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        await Bradano.Meps.XPlat.Plugins.Dialogs.AlertAsync(
                            AppResources.message_file_failed,
                            AppResources.message_file_unknown_type,
                            AppResources.action_ok
                        );
                    }
                }
            }
        }

        private async void PlayAllButton_Clicked(object sender, EventArgs e)
        {
            // This flag is shared with ShuffleButton_Clicked, so a second tap on either button is
            // ignored while playback is starting.
            if (_playingAll)
            {
                return;
            }

            // Taps are ignored when another page has been pushed on top of this one.
            if (Navigation.NavigationStack.Last() != this ||
                BindingContext is not IPlaylistViewModel viewModel)
            {
                return;
            }

            _playingAll = true;
            // False asks for playback in list order; ShuffleButton_Clicked passes true.
            await viewModel.PlayPlaylist.Execute(false);
            _playingAll = false;
        }

        private async void ShuffleButton_Clicked(object sender, EventArgs e)
        {
            if (_playingAll)
            {
                return;
            }

            if (Navigation.NavigationStack.Last() != this ||
                BindingContext is not IPlaylistViewModel viewModel)
            {
                return;
            }

            _playingAll = true;
            await viewModel.PlayPlaylist.Execute(true);
            _playingAll = false;
        }

        private DataTemplate CreatePlaylistItemTemplate()
        {
            return new DataTemplate(() => new ViewCell
            {
                View = new PlaylistItemView
                {
                    HeightRequest = (OnIdiom<double>)FindStaticResource("ItemCardRowHeight")
                }
            });
        }

        private DataTemplate CreatePendingImportTemplate()
        {
            return new DataTemplate(() => new ViewCell
            {
                View = new PendingImportPlaylistItemView()
            });
        }

        private object FindStaticResource(string key)
        {
            // Page resources take precedence over application resources with the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            return Application.Current.Resources[key];
        }
    }
}
