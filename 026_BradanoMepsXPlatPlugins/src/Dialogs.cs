/*
 * Static entry points for alert, confirm, text-entry, login and file-picker dialogs. Every dialog
 * call goes to one private FormsDialogs. It builds a DialogPage from the dialog's buttons and
 * Xamarin.Forms Entry fields on the main thread, then awaits ShowAsync. The string overloads first
 * build the matching dialog object and then take the same path. Results wrap the value ShowAsync
 * returns together with the entries' final text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Shows the app's dialogs over Xamarin.Forms, on the main thread, and answers what the user chose.
/// </summary>
public static class Dialogs
{
	/// <summary>
	/// The single implementation behind every static dialog method.
	/// </summary>
	private static readonly IDialogs Instance = new FormsDialogs();

	/// <summary>
	/// Lists MIME patterns for Android only: video, image and audio.
	/// </summary>
	private static readonly FilePickerFileType PersonalMediaTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
	{
		{ DevicePlatform.Android, new[] { "video/*", "image/*", "audio/*" } },
	});

	public static Task AlertAsync(IAlertDialog dialog) => Instance.AlertAsync(dialog);

	public static Task AlertAsync(string title, string message, string accept) => Instance.AlertAsync(title, message, accept);

	public static Task<IConfirmDialogResult> ConfirmAsync(IConfirmDialog dialog) => Instance.ConfirmAsync(dialog);

	public static Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string cancel) =>
		Instance.ConfirmAsync(title, message, accept, cancel);

	public static Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string secondary, string cancel) =>
		Instance.ConfirmAsync(title, message, accept, secondary, cancel);

	public static Task<IEntryDialogResult> EntryAsync(IEntryDialog dialog) => Instance.EntryAsync(dialog);

	public static Task<IEntryDialogResult> EntryAsync(string title, string message, string accept, string cancel) =>
		Instance.EntryAsync(title, message, accept, cancel);

	public static Task<ILoginDialogResult> LoginAsync(ILoginDialog dialog) => Instance.LoginAsync(dialog);

	public static Task<ILoginDialogResult> LoginAsync(string title, string message, string accept, string cancel) =>
		Instance.LoginAsync(title, message, accept, cancel);

	/// <summary>
	/// Lets the user pick a file of the type given; the payload names the picked file's path, or is
	/// Cancelled when none was picked.
	/// </summary>
	public static async Task<BrokeredFileStatePayload> BrowseFileAsync(BrowsedFileType fileType)
	{
		// Xamarin.Essentials returns null when the user backs out of the picker, which maps to
		// Cancelled below.
		var file = await FilePicker.PickAsync(new PickOptions { FileTypes = PersonalMediaTypes });

		return file == null
			? new BrokeredFileStatePayload(BrokeredFileState.Cancelled, null)
			: new BrokeredFileStatePayload(BrokeredFileState.CompletedSuccessfully, file.FullPath);
	}

	private sealed class FormsDialogs : IDialogs
	{
		public Task AlertAsync(IAlertDialog dialog) =>
			Device.InvokeOnMainThreadAsync(() => new DialogPage(dialog, Array.Empty<Entry>(), dialog.AcceptButton).ShowAsync());

		public Task AlertAsync(string title, string message, string accept) =>
			AlertAsync(AlertDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(accept));

		public Task<IConfirmDialogResult> ConfirmAsync(IConfirmDialog dialog) =>
			Device.InvokeOnMainThreadAsync<IConfirmDialogResult>(async () =>
				new DialogResult(await new DialogPage(dialog, Array.Empty<Entry>(), dialog.SecondaryButton, dialog.CancelButton, dialog.AcceptButton).ShowAsync()));

		public Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string cancel) =>
			ConfirmAsync(ConfirmDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(accept).SetCancelButton(cancel));

		public Task<IConfirmDialogResult> ConfirmAsync(string title, string message, string accept, string secondary, string cancel) =>
			ConfirmAsync(ConfirmDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(accept).SetSecondaryButton(secondary).SetCancelButton(cancel));

		/// <summary>
		/// The text-changed callback runs on the starting text and after each edit; accept is
		/// enabled only while the callback finds the text valid.
		/// </summary>
		public Task<IEntryDialogResult> EntryAsync(IEntryDialog dialog) =>
			Device.InvokeOnMainThreadAsync<IEntryDialogResult>(async () =>
			{
				// Copies the dialog's text into a new Forms Entry, so the dialog's own entry is
				// never updated; the typed text comes back only through the result.
				var entry = new Entry { Text = dialog.Entry.Text, Placeholder = dialog.Entry.Placeholder };
				var page = new DialogPage(dialog, new[] { entry }, dialog.CancelButton, dialog.AcceptButton);
				// Validation is wired only when the dialog implements IEntryDialogCallback with a
				// non-null OnTextChanged and the page has an accept button. Otherwise, accept
				// keeps whatever enabled state DialogPage gives it.
				if (dialog is IEntryDialogCallback { OnTextChanged: { } onTextChanged } && page.AcceptButton != null)
				{
					void Validate()
					{
						// A null entry text reaches the callback as an empty string.
						var args = new EntryChangedArgs(entry.Text ?? string.Empty);
						onTextChanged(args);
						// The callback reports its verdict by setting args.IsValid.
						page.AcceptButton.IsEnabled = args.IsValid;
					}

					entry.TextChanged += (sender, e) => Validate();
					// Runs once before showing, so an empty starting text that the callback
					// rejects leaves accept disabled from the start.
					Validate();
				}

				var button = await page.ShowAsync();
				// Reads the text after the page closes, whichever button closed it, cancel
				// included.
				return new DialogResult(button, entry.Text);
			});

		public Task<IEntryDialogResult> EntryAsync(string title, string message, string accept, string cancel) =>
			EntryAsync(EntryDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(accept).SetCancelButton(cancel));

		public Task<ILoginDialogResult> LoginAsync(ILoginDialog dialog) =>
			Device.InvokeOnMainThreadAsync<ILoginDialogResult>(async () =>
			{
				var login = new Entry { Text = dialog.LoginEntry.Text, Placeholder = dialog.LoginEntry.Placeholder };
				// IsPassword masks the typed characters.
				var password = new Entry { Text = dialog.PasswordEntry.Text, Placeholder = dialog.PasswordEntry.Placeholder, IsPassword = true };
				var button = await new DialogPage(dialog, new[] { login, password }, dialog.CancelButton, dialog.AcceptButton).ShowAsync();
				// Returns both fields' final text with the chosen button.
				return new DialogResult(button, login.Text, password.Text);
			});

		public Task<ILoginDialogResult> LoginAsync(string title, string message, string accept, string cancel) =>
			LoginAsync(LoginDialog.Create().SetTitle(title).SetMessage(message).SetAcceptButton(accept).SetCancelButton(cancel));
	}
}
