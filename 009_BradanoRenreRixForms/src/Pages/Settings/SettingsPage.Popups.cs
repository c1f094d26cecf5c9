/*
 * Shows the settings screen's popups: a dialog holding a web view of an HTML page bundled with the
 * app, a picker that runs the chosen option's SelectAsync, and two pickers that answer a
 * ReactiveUI interaction with the chosen string. Pickers go through _popupService, anchored to a
 * given view, and build one button per option in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.Forms.Views.Popups;
using Xamarin.Forms;
using WebView = Xamarin.Forms.WebView;

namespace Bradano.RenreRix.Forms.Pages.Settings
{
	public partial class SettingsPage : ContentPage
	{
		static async Task<DialogPopup> ShowWebView(ISettingWebViewViewModel webViewModel)
		{
			var popup = await DialogPopup.Show(
				new WebView {
					Source = (WebViewSource)BundlePathExtension.ToPlatformPath(webViewModel.RelativeHtmlPath)
				},
				DialogPopupViewModel.Create(
					webViewModel.Title,
					AppResources.action_close)
			);

			// The content height is set on the popup returned by Show, so it takes the popup's
			// MaxHeight.
			popup.PopupContent.HeightRequest = popup.MaxHeight;
			return popup;
		}

		async Task BindSelectorViewModelToPopup(ISettingSelectorViewModel selectorViewModel, View popupView)
		{
			var popupResult = await _popupService.Show(
				new Popup(
					selectorViewModel.Options.Select(option => new PopupButton(option.Title)),
					PopupDirection.Default,
					selectorViewModel.Title), popupView);

			// The result is read as the tapped button's index, which lines up with Options because
			// the buttons are built from Options in order; a result that is not an int selects
			// nothing.
			if (popupResult is int selectedIndex)
			{
				var selectedOption = selectorViewModel.Options[selectedIndex];
				await selectedOption.SelectAsync();
			}
		}

		async Task SelectPlaylistStartAction(InteractionContext<List<string>, string> interaction)
		{
			var popupResult = await _popupService.Show(new Popup(
				interaction.Input.Select(option => new PopupButton(option)).ToList()), PlaylistsStartActionView);

			if (popupResult != null)
			{
				// The index maps back to the input list, e.g. index 1 of ["A", "B"] outputs "B".
				var selectedIndex = (int)popupResult;
				interaction.SetOutput(interaction.Input[selectedIndex]);
			}
			else
			{
				// Output is set on a null result as well, because ReactiveUI's Handle throws if no
				// handler sets an output.
				interaction.SetOutput(null);
			}
		}

		async Task SelectPlaylistEndAction(InteractionContext<List<string>, string> interaction)
		{
			var popupResult = await _popupService.Show(new Popup(
				interaction.Input.Select(option => new PopupButton(option)).ToList()), PlaylistsDefaultEndActionView);

			// Follows the same steps as the start-action picker, anchored to
			// PlaylistsDefaultEndActionView instead.
			if (popupResult != null)
			{
				var selectedIndex = (int)popupResult;
				interaction.SetOutput(interaction.Input[selectedIndex]);
			}
			else
			{
				interaction.SetOutput(null);
			}
		}
	}
}
