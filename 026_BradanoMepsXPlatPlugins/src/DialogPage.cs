using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// A dialog shown as a modal Xamarin.Forms page: title, message, entries and the buttons given, left
/// to right. It closes with the button tapped, or with none when the back button dismisses it.
/// </summary>
internal sealed class DialogPage : ContentPage
{
	private readonly TaskCompletionSource<IDialogButton?> _closed = new TaskCompletionSource<IDialogButton?>(TaskCreationOptions.RunContinuationsAsynchronously);
	private INavigation _navigation;

	public DialogPage(IDialog dialog, IEnumerable<Entry> entries, params IDialogButton?[] buttons)
	{
		var layout = new StackLayout { Padding = 24 };
		layout.Children.Add(new Label { Text = dialog.Title, FontAttributes = FontAttributes.Bold });
		layout.Children.Add(new Label { Text = dialog.Message, IsVisible = !string.IsNullOrEmpty(dialog.Message) });
		foreach (var entry in entries)
		{
			layout.Children.Add(entry);
		}

		var buttonRow = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End };
		foreach (var button in buttons.Where(b => b != null))
		{
			var view = new Button { Text = button.Text };
			view.Clicked += (sender, e) => Close(button);
			buttonRow.Children.Add(view);
			if (button.Action == DialogButtonAction.Primary)
			{
				AcceptButton = view;
			}
		}

		layout.Children.Add(buttonRow);
		Content = layout;
	}

	public Button AcceptButton { get; }

	/// <summary>
	/// Shows the dialog over the application's main page and waits until it closes.
	/// </summary>
	public async Task<IDialogButton?> ShowAsync()
	{
		_navigation = Application.Current.MainPage.Navigation;
		await _navigation.PushModalAsync(this);
		return await _closed.Task;
	}

	protected override bool OnBackButtonPressed()
	{
		Close(null);
		return true;
	}

	private async void Close(IDialogButton? button)
	{
		if (_closed.Task.IsCompleted)
		{
			return;
		}

		// Taken off before the caller goes on, so a dialog the caller shows next stays on top.
		if (_navigation?.ModalStack.LastOrDefault() == this)
		{
			await _navigation.PopModalAsync();
		}

		_closed.TrySetResult(button);
	}
}
